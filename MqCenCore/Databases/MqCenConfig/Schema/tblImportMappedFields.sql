CREATE TABLE [dbo].[tblImportMappedFields](
	[nID] [int] NOT NULL,
	[nImportRuleID] [int] NOT NULL,
	[tExternalFieldName] [varchar](255) NULL,
	[nFieldID] [int] NULL,
	[fCreateChoiceValIfMissing] [int] NULL,
	[fDisabled] [int] NULL,
 CONSTRAINT [PK_tblImportMappedFields] PRIMARY KEY CLUSTERED ([nID] ASC)
)

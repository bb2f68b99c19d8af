CREATE TABLE [dbo].[tblImportDefaultValues](
	[nID] [int] NOT NULL,
	[nImportRuleID] [int] NOT NULL,
	[nFieldID] [int] NULL,
	[tDefaultValue] [varchar](255) NULL,
 CONSTRAINT [PK_tblImportDefaultValues] PRIMARY KEY CLUSTERED ([nID] ASC)
)

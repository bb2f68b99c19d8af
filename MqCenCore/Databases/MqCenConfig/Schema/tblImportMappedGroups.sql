CREATE TABLE [dbo].[tblImportMappedGroups](
	[nID] [int] NOT NULL,
	[nImportRuleID] [int] NOT NULL,
	[tExternalName] [varchar](255) NULL,
	[tInternalName] [varchar](255) NULL,
 CONSTRAINT [PK_tblImportMappedGroups] PRIMARY KEY CLUSTERED ([nID] ASC)
)

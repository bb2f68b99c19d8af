CREATE TABLE [dbo].[tblDtsFieldValueTables](
	[tSourceTableName] [varchar](255) NOT NULL,
	[nDSType] [int] NOT NULL,
	[nID] [int] NULL,
	[tName] [varchar](255) NULL,
	[tCaption] [varchar](255) NULL,
	[fChoiceOrder] [bit] NULL,
	[fEditable] [bit] NULL,
	[fFilterContext] [bit] NULL,
	[nFilterProject] [int] NULL,
	[nType] [int] NULL,
	[nLayout] [int] NULL,
	[tDependentTable] [varchar](255) NULL,
 CONSTRAINT [PK_tblDtsFieldValueTables] PRIMARY KEY CLUSTERED ([tSourceTableName] ASC, [nDSType] ASC)
)

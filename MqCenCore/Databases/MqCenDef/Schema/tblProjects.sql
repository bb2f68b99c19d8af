CREATE TABLE [dbo].[tblProjects](
	[nID] [int] NOT NULL,
	[tName] [varchar](255) NULL,
	[tDatabase] [varchar](128) NULL,
	[tTable] [varchar](128) NULL,
 CONSTRAINT [PK_tblProjects] PRIMARY KEY CLUSTERED ([nID] ASC)
)

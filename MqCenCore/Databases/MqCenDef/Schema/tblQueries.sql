CREATE TABLE [dbo].[tblQueries](
	[nID] [int] NOT NULL,
	[nProjectID] [int] NOT NULL,
	[tName] [varchar](255) NULL,
	[tWhere] [varchar](4000) NULL,
 CONSTRAINT [PK_tblQueries] PRIMARY KEY CLUSTERED ([nID] ASC)
)

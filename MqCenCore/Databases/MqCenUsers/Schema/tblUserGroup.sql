CREATE TABLE [dbo].[tblUserGroup](
	[nID] [int] NOT NULL,
	[tName] [varchar](255) NULL,
 CONSTRAINT [PK_tblUserGroup] PRIMARY KEY CLUSTERED ([nID] ASC)
)

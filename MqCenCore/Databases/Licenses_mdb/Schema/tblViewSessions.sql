CREATE TABLE [dbo].[tblViewSessions](
	[nID] [int] NOT NULL,
	[nLogonID] [int] NOT NULL,
	[tProjectName] [varchar](255) NULL,
	[nViewID] [int] NULL,
	[tVDName] [varchar](255) NULL,
 CONSTRAINT [PK_tblViewSessions] PRIMARY KEY CLUSTERED ([nID] ASC)
)

CREATE TABLE [dbo].[tblActionExec](
	[nActionID] [int] NOT NULL,
	[nStatus] [int] NULL,
	[nTicketID] [int] NULL,
	[dQueued] [datetime] NULL,
	[dStarted] [datetime] NULL,
	[dEnded] [datetime] NULL,
	[tResult] [text] NULL,
 CONSTRAINT [PK_tblActionExec] PRIMARY KEY CLUSTERED ([nActionID] ASC)
)

CREATE TABLE [dbo].[tblDts](
	[nID] [int] NOT NULL,
	[Subject] [varchar](255) NULL,
	[Description] [text] NULL,
	[Status] [int] NULL,
	[Action_ID] [int] NULL,
	[Requester] [int] NULL,
 CONSTRAINT [PK_tblDts] PRIMARY KEY CLUSTERED ([nID] ASC)
)

CREATE TABLE [dbo].[tblDts](
	[nID] [int] NOT NULL,
	[CreatedFromExtEntity] [varchar](1000) NULL,
	[Subject] [varchar](1000) NULL,
	[Description] [text] NULL,
	[Requester_Email] [varchar](255) NULL,
	[Date_Received] [datetime] NULL,
 CONSTRAINT [PK_tblDts] PRIMARY KEY CLUSTERED ([nID] ASC)
)

CREATE TABLE [dbo].[IM_MailLoop](
	[nIntegrationID] [int] NOT NULL,
	[tUID] [varchar](255) NOT NULL,
	[nStatus] [int] NULL,
	[tMessageID] [varchar](1000) NULL,
	[nRecordID] [int] NULL,
	[dMessageDate] [datetime] NULL,
	[dEmailUTCDate] [datetime] NULL,
	[dProcessed] [datetime] NULL,
 CONSTRAINT [PK_IM_MailLoop] PRIMARY KEY CLUSTERED ([nIntegrationID] ASC, [tUID] ASC)
)

CREATE TABLE [dbo].[tblMailQueue](
	[nID] [int] NOT NULL,
	[nMessageID] [int] NULL,
	[tRecipients] [varchar](1000) NULL,
	[tFrom] [varchar](255) NULL,
	[tCC] [varchar](1000) NULL,
	[tBCC] [varchar](1000) NULL,
	[tSubject] [varchar](1000) NULL,
	[tBodyText] [text] NULL,
	[fHTMLBody] [bit] NULL,
	[tAttachments] [varchar](4000) NULL,
	[tReplyTo] [varchar](255) NULL,
	[fRequireReceipt] [bit] NULL,
	[nRetries] [int] NULL,
	[dLastTry] [datetime] NULL,
 CONSTRAINT [PK_tblMailQueue] PRIMARY KEY CLUSTERED ([nID] ASC)
)

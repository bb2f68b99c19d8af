CREATE TABLE [dbo].[tblMailIntegrationQueue](
	[nId] [int] NOT NULL,
	[nRecordID] [int] NULL,
	[tSubject] [varchar](1000) NULL,
	[bSent] [bit] NULL,
	[dTimeStampProcessed] [datetime] NULL,
 CONSTRAINT [PK_tblMailIntegrationQueue] PRIMARY KEY CLUSTERED ([nId] ASC)
)

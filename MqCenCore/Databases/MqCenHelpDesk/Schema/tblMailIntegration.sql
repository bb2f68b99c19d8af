CREATE TABLE [dbo].[tblMailIntegration](
	[nID] [int] NOT NULL,
	[fEnabled] [bit] NULL,
	[tName] [varchar](255) NULL,
	[tEMailAddress] [varchar](255) NULL,
	[tHostname] [varchar](255) NULL,
	[nPort] [int] NULL,
	[tMailbox] [varchar](255) NULL,
	[tPassword] [varchar](255) NULL,
	[dTimeStamp] [datetime] NULL,
	[tLastProcessedEmailUID] [varchar](255) NULL,
	[nConfigurationItemID] [int] NULL,
 CONSTRAINT [PK_tblMailIntegration] PRIMARY KEY CLUSTERED ([nID] ASC)
)

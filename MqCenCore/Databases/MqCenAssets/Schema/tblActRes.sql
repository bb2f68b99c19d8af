CREATE TABLE [dbo].[tblActRes](
	[nActID] [int] NOT NULL,
	[nResID] [int] NOT NULL,
	[nStatus] [int] NULL,
 CONSTRAINT [PK_tblActRes] PRIMARY KEY CLUSTERED ([nActID] ASC, [nResID] ASC)
)

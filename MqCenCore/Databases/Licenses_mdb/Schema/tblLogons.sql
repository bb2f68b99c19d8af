CREATE TABLE [dbo].[tblLogons](
	[nID] [int] NOT NULL,
	[tLogonName] [varchar](255) NULL,
	[tToken] [varchar](64) NULL,
	[dtLastAccess] [datetime] NULL,
 CONSTRAINT [PK_tblLogons] PRIMARY KEY CLUSTERED ([nID] ASC)
)

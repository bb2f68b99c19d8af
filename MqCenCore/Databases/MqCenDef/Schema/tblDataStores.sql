CREATE TABLE [dbo].[tblDataStores](
	[nProjectID] [int] NOT NULL,
	[nDSType] [int] NOT NULL,
	[tDatabase] [varchar](128) NULL,
 CONSTRAINT [PK_tblDataStores] PRIMARY KEY CLUSTERED ([nProjectID] ASC, [nDSType] ASC)
)

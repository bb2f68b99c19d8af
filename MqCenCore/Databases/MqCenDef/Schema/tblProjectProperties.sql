CREATE TABLE [dbo].[tblProjectProperties](
	[nProjectID] [int] NOT NULL,
	[tName] [varchar](64) NOT NULL,
	[tValue] [varchar](1000) NULL,
 CONSTRAINT [PK_tblProjectProperties] PRIMARY KEY CLUSTERED ([nProjectID] ASC, [tName] ASC)
)

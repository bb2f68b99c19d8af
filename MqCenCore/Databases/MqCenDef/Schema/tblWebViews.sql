CREATE TABLE [dbo].[tblWebViews](
	[nID] [int] NOT NULL,
	[nProjectID] [int] NOT NULL,
	[tName] [varchar](255) NULL,
	[tURL] [varchar](1000) NULL,
 CONSTRAINT [PK_tblWebViews] PRIMARY KEY CLUSTERED ([nID] ASC)
)

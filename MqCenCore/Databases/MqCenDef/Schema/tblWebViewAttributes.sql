CREATE TABLE [dbo].[tblWebViewAttributes](
	[nViewID] [int] NOT NULL,
	[tName] [varchar](64) NOT NULL,
	[tValue] [text] NULL,
 CONSTRAINT [PK_tblWebViewAttributes] PRIMARY KEY CLUSTERED ([nViewID] ASC, [tName] ASC)
)

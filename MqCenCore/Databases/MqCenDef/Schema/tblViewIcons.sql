CREATE TABLE [dbo].[tblViewIcons](
	[nViewID] [int] NOT NULL,
	[nTypeID] [int] NOT NULL,
	[tPath] [varchar](1000) NULL,
 CONSTRAINT [PK_tblViewIcons] PRIMARY KEY CLUSTERED ([nViewID] ASC, [nTypeID] ASC)
)

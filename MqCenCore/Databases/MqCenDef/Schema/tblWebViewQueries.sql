CREATE TABLE [dbo].[tblWebViewQueries](
	[nViewID] [int] NOT NULL,
	[nQueryID] [int] NOT NULL,
 CONSTRAINT [PK_tblWebViewQueries] PRIMARY KEY CLUSTERED ([nViewID] ASC, [nQueryID] ASC)
)

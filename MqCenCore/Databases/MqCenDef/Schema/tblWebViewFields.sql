CREATE TABLE [dbo].[tblWebViewFields](
	[nViewID] [int] NOT NULL,
	[nFieldID] [int] NOT NULL,
	[nOrder] [int] NULL,
	[bCanQueryBy] [int] NULL,
 CONSTRAINT [PK_tblWebViewFields] PRIMARY KEY CLUSTERED ([nViewID] ASC, [nFieldID] ASC)
)

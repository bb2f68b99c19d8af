CREATE TABLE [dbo].[tblWidgets](
	[nID] [int] NOT NULL,
	[tTitle] [varchar](255) NULL,
	[nHeight] [int] NULL,
	[tPath] [varchar](255) NULL,
	[tLibraryImage] [varchar](255) NULL,
	[tDescription] [varchar](1000) NULL,
	[bOptional] [bit] NULL,
	[bTemplateWidget] [bit] NULL,
	[tSubTitle] [varchar](255) NULL,
	[nQueryID] [int] NULL,
	[nSecondaryQueryID] [int] NULL,
	[nFieldID] [int] NULL,
	[nViewID] [int] NULL,
 CONSTRAINT [PK_tblWidgets] PRIMARY KEY CLUSTERED ([nID] ASC)
)

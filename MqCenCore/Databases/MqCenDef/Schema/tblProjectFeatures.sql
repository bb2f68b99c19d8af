CREATE TABLE [dbo].[tblProjectFeatures](
	[nProjectID] [int] NOT NULL,
	[tFeature] [varchar](64) NOT NULL,
 CONSTRAINT [PK_tblProjectFeatures] PRIMARY KEY CLUSTERED ([nProjectID] ASC, [tFeature] ASC)
)

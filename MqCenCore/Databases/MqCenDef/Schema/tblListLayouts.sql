CREATE TABLE [dbo].[tblListLayouts](
	[nID] [int] NOT NULL,
	[nProjectID] [int] NOT NULL,
	[tName] [varchar](255) NULL,
	[tFields] [varchar](1000) NULL,
 CONSTRAINT [PK_tblListLayouts] PRIMARY KEY CLUSTERED ([nID] ASC)
)

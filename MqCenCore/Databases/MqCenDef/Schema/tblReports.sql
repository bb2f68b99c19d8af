CREATE TABLE [dbo].[tblReports](
	[nID] [int] NOT NULL,
	[nProjectID] [int] NOT NULL,
	[tCaption] [varchar](255) NULL,
	[nQueryID] [int] NULL,
	[nLayoutID] [int] NULL,
	[nSortID] [int] NULL,
 CONSTRAINT [PK_tblReports] PRIMARY KEY CLUSTERED ([nID] ASC)
)

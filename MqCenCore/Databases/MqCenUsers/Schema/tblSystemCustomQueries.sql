CREATE TABLE [dbo].[tblSystemCustomQueries](
	[nID] [int] NOT NULL,
	[tName] [varchar](255) NULL,
	[tCaption] [varchar](255) NULL,
	[nOwnerID] [int] NULL,
	[nDefaultSortID] [int] NULL,
	[nDefaultLayoutID] [int] NULL,
	[tWhere] [varchar](4000) NULL,
	[tConditions] [varchar](4000) NULL,
 CONSTRAINT [PK_tblSystemCustomQueries] PRIMARY KEY CLUSTERED ([nID] ASC)
)

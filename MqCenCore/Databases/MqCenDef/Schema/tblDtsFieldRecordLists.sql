CREATE TABLE [dbo].[tblDtsFieldRecordLists](
	[nFieldID] [int] NOT NULL,
	[nSourceProjectID] [int] NOT NULL,
	[nQueryID] [int] NULL,
	[nLayoutID] [int] NULL,
	[nSortID] [int] NULL,
 CONSTRAINT [PK_tblDtsFieldRecordLists] PRIMARY KEY CLUSTERED ([nFieldID] ASC)
)

CREATE TABLE [dbo].[tblDtsHistory](
	[nRecordID] [int] NOT NULL,
	[nFieldID] [int] NOT NULL,
	[dChanged] [datetime] NOT NULL
)

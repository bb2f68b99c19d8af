CREATE TABLE [dbo].[tblUser_Employment](
	[nID] [int] NOT NULL,
	[Job_Position] [int] NOT NULL,
	[Job_Title] [int] NULL,
	[Department] [int] NULL,
	[Unit] [int] NULL,
	[End_Date] [datetime] NULL,
	[End_Time] [datetime] NULL,
	[Employment_Status] [int] NULL,
 CONSTRAINT [PK_tblUser_Employment] PRIMARY KEY CLUSTERED ([nID] ASC, [Job_Position] ASC)
)

CREATE TABLE [dbo].[tblDts](
	[nID] [int] NOT NULL,
	[Name] [varchar](255) NULL,
	[Action_Type] [int] NULL,
	[Event_Type] [int] NULL,
	[Employee_ID] [int] NULL,
	[PrevAction] [int] NULL,
	[EarliestStartDate] [datetime] NULL,
	[Description] [text] NULL,
	[Command] [varchar](1000) NULL,
	[Action_Result] [int] NULL,
 CONSTRAINT [PK_tblDts] PRIMARY KEY CLUSTERED ([nID] ASC)
)

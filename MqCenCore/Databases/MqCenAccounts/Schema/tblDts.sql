CREATE TABLE [dbo].[tblDts](
	[nID] [int] NOT NULL,
	[Transaction_Type] [int] NULL,
	[Charge_Type] [int] NULL,
	[User_ID] [int] NULL,
	[Amount] [decimal](19, 4) NULL,
	[Balance] [decimal](19, 4) NULL,
	[Description] [varchar](1000) NULL,
	[Transaction_Date] [datetime] NULL,
	[Related_Transaction] [int] NULL,
 CONSTRAINT [PK_tblDts] PRIMARY KEY CLUSTERED ([nID] ASC)
)

CREATE TABLE [dbo].[tblRuleActions](
	[nProjectID] [int] NOT NULL,
	[nRuleID] [int] NOT NULL,
	[nOrder] [int] NOT NULL,
	[nFieldID] [int] NOT NULL,
	[tValue] [varchar](4000) NULL,
 CONSTRAINT [PK_tblRuleActions] PRIMARY KEY CLUSTERED ([nProjectID] ASC, [nRuleID] ASC, [nOrder] ASC)
)

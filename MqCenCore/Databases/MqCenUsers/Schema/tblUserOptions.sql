CREATE TABLE [dbo].[tblUserOptions](
	[nSettingID] [int] NOT NULL,
	[nUserID] [int] NOT NULL,
	[tValue] [text] NULL,
 CONSTRAINT [PK_tblUserOptions] PRIMARY KEY CLUSTERED ([nSettingID] ASC, [nUserID] ASC)
)

CREATE TABLE [dbo].[tblDtsFields](
	[nID] [int] NOT NULL,
	[nProjectID] [int] NOT NULL,
	[tGID] [varchar](64) NULL,
	[tName] [varchar](255) NULL,
	[tCaption] [varchar](255) NULL,
	[nDataType] [int] NULL,
	[tTable] [varchar](255) NULL,
	[nTableDSType] [int] NULL,
	[tChoiceTable] [varchar](255) NULL,
	[nChoiceTableDSType] [int] NULL,
	[tChoiceIDField] [varchar](255) NULL,
	[tChoiceNameField] [varchar](255) NULL,
	[tChoiceWhere] [varchar](1000) NULL,
 CONSTRAINT [PK_tblDtsFields] PRIMARY KEY CLUSTERED ([nID] ASC)
)

CREATE TABLE [dbo].[tblEmpRes](
	[nEmpID] [int] NOT NULL,
	[nResID] [int] NOT NULL,
	[nRoleID] [int] NULL,
 CONSTRAINT [PK_tblEmpRes] PRIMARY KEY CLUSTERED ([nEmpID] ASC, [nResID] ASC)
)

INSERT [dbo].[tblQueries] ([nID], [nProjectID], [tName], [tWhere]) VALUES (1, 15, 'Lost assets', '[Status] = 4')

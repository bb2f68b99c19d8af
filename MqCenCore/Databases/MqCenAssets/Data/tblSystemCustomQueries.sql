INSERT [dbo].[tblSystemCustomQueries] ([nID], [tName], [tCaption], [tWhere]) VALUES (1, 'Lost assets', 'Lost assets', '[Status] = 4')

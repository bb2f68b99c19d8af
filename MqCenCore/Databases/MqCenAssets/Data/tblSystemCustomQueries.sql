INSERT [dbo].[tblSystemCustomQueries] ([nID], [tName], [tCaption], [tWhere]) VALUES (1, 'Lost assets', 'Lost assets', '[Status] = 4')
INSERT [dbo].[tblSystemCustomQueries] ([nID], [tName], [tCaption], [tWhere]) VALUES (95, 'System: Sync To Google', 'System: Sync To Google', '[IntegrationSource] > 0')
INSERT [dbo].[tblSystemCustomQueries] ([nID], [tName], [tCaption], [tWhere]) VALUES (100, 'System: Sync From Google', 'System: Sync From Google', '')

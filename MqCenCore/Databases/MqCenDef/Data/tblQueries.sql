INSERT [dbo].[tblQueries] ([nID], [nProjectID], [tName], [tWhere]) VALUES (1, 15, 'Lost assets', '[Status] = 4')
INSERT [dbo].[tblQueries] ([nID], [nProjectID], [tName], [tWhere]) VALUES (95, 15, 'System: Sync To Google', '[IntegrationSource] > 0')
INSERT [dbo].[tblQueries] ([nID], [nProjectID], [tName], [tWhere]) VALUES (100, 15, 'System: Sync From Google', '')

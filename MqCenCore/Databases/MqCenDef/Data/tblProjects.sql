INSERT [dbo].[tblProjects] ([nID], [tName], [tDatabase], [tTable]) VALUES (8, 'Users', 'MqCenUsers', 'tblUser')
INSERT [dbo].[tblProjects] ([nID], [tName], [tDatabase], [tTable]) VALUES (15, 'Assets', 'MqCenAssets', 'tblDts')
INSERT [dbo].[tblProjects] ([nID], [tName], [tDatabase], [tTable]) VALUES (28, 'Configuration Items', 'MqCenConfig', 'tblDts')
INSERT [dbo].[tblProjects] ([nID], [tName], [tDatabase], [tTable]) VALUES (9, 'User Groups', 'MqCenUsers', 'tblUserGroup')

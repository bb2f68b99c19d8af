INSERT [dbo].[tblUser] ([nID], [UserName], [Full_Name], [Category]) VALUES (1, 'MqService', 'Service account', 1)

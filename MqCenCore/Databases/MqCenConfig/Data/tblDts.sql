INSERT [dbo].[tblDts] ([nID], [MailServicePollInterval], [DebugMode]) VALUES (1, '5', 'no')
INSERT [dbo].[tblDts] ([nID]) VALUES (2)

INSERT [dbo].[tblDtsFields] ([nID], [nProjectID], [tGID], [tName], [tCaption], [nDataType], [tTable], [nTableDSType]) VALUES (28131, 28, 'ADServer', 'ADServer', 'ADServer', 1, 'tblDts', 1)
INSERT [dbo].[tblDtsFields] ([nID], [nProjectID], [tGID], [tName], [tCaption], [nDataType], [tTable], [nTableDSType]) VALUES (28132, 28, 'ADUsername', 'ADUsername', 'ADUsername', 1, 'tblDts', 1)
INSERT [dbo].[tblDtsFields] ([nID], [nProjectID], [tGID], [tName], [tCaption], [nDataType], [tTable], [nTableDSType]) VALUES (28133, 28, 'ADPassword', 'ADPassword', 'ADPassword', 1, 'tblDts', 1)

INSERT [dbo].[tblDtsFields] ([nID], [tGID], [tName], [tCaption], [nDataType], [tTable], [nTableDSType], [tChoiceTable], [nChoiceTableDSType]) VALUES (101, 'GID-STATUS', 'Status', 'Status', 6, 'tblDts', 6, 'tblStatus', 6)
INSERT [dbo].[tblDtsFields] ([nID], [tGID], [tName], [tCaption], [nDataType], [tTable], [nTableDSType]) VALUES (102, 'GID-TITLE', 'Title', 'Title', 1, 'tblDts', 6)

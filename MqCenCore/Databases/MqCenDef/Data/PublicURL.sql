INSERT [dbo].[tblDtsFields] ([nID], [nProjectID], [tGID], [tName], [tCaption], [nDataType], [tTable], [nTableDSType]) VALUES (28140, 28, 'PublicURL', 'PublicURL', 'PublicURL', 1, 'tblDts', 1)

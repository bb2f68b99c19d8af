INSERT [dbo].[tblWebViews] ([nID], [nProjectID], [tName], [tURL]) VALUES (1, 15, 'Assets', '/views/assets.aspx')

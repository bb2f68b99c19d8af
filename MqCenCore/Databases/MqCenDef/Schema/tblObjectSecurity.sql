CREATE TABLE [dbo].[tblObjectSecurity](
	[nFeature] [int] NOT NULL,
	[nObjectID] [int] NOT NULL,
	[nSecurityType] [int] NOT NULL,
 CONSTRAINT [PK_tblObjectSecurity] PRIMARY KEY CLUSTERED ([nFeature] ASC, [nObjectID] ASC, [nSecurityType] ASC)
)

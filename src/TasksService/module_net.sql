CREATE TABLE [dbo].[module_net] (
    [Name]           nvarchar(256)  NOT NULL,
    [Culture]        nvarchar(32)   NOT NULL,
    [PublicKeyToken] nvarchar(32)   NOT NULL,
    [Version]        nvarchar(32)   NOT NULL,
    [FileVersion]    nvarchar(32)   NOT NULL,
    [ext]            nvarchar(16)   NOT NULL,
    [bin]            varbinary(max) NULL
);

CREATE TABLE [dbo].[category] (
    [catid] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [catname] nvarchar(50) NOT NULL
)
GO
CREATE TABLE [dbo].[article] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [catid] int NOT NULL DEFAULT 0,
    [title] nvarchar(200) NOT NULL,
    [intro] nvarchar(max) NULL,
    [content] nvarchar(max) NULL,
    [tags] nvarchar(200) NULL,
    [avtor] nvarchar(200) NULL,
    [adddate] datetime NOT NULL DEFAULT GETDATE(),
    [click] int NOT NULL DEFAULT 0,
    [comment] int NOT NULL DEFAULT 0
)
GO
CREATE TABLE [dbo].[comments] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [aid] int NOT NULL,
    [nickname] nvarchar(50) NULL,
    [contents] nvarchar(max) NULL,
    [ispass] bit NOT NULL DEFAULT 0
)
GO
CREATE TABLE [dbo].[config] (
    [guid] uniqueidentifier NOT NULL PRIMARY KEY,
    [blogname] nvarchar(100) NULL,
    [keyword] nvarchar(200) NULL,
    [description] nvarchar(max) NULL,
    [avtor] nvarchar(200) NULL,
    [beian] nvarchar(100) NULL,
    [ad2] nvarchar(max) NULL,
    [cnzz] nvarchar(max) NULL
)
GO
CREATE TABLE [dbo].[users] (
    [uid] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [username] nvarchar(50) NOT NULL,
    [password] nvarchar(50) NOT NULL,
    [displayname] nvarchar(50) NULL
)
GO
CREATE TABLE [dbo].[photo] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [thumpath] nvarchar(200) NULL,
    [opath] nvarchar(200) NULL,
    [createdate] datetime NOT NULL DEFAULT GETDATE(),
    [title] nvarchar(200) NULL
)
GO
CREATE TABLE [dbo].[tags] (
    [tagname] nvarchar(50) NOT NULL,
    [aid] int NOT NULL,
    CONSTRAINT [UQ_tags] UNIQUE ([tagname], [aid])
)
GO
CREATE TABLE [dbo].[tag_foto] (
    [fotoid] int NOT NULL,
    [tagname] nvarchar(50) NOT NULL
)
GO
INSERT INTO [dbo].[config] ([guid], [blogname], [keyword], [description], [avtor], [beian], [ad2], [cnzz])
VALUES ('00000000-0000-0000-0000-000000000000', N'我的博客', N'blog', N'一个简单的博客', N'', N'', N'', N'')
GO
INSERT INTO [dbo].[users] ([username], [password], [displayname]) VALUES (N'admin', N'7FEF6171469E80D32C0559F88B377245', N'admin')
GO
INSERT INTO [dbo].[category] ([catname]) VALUES (N'默认分类')
GO
INSERT INTO [dbo].[article] ([catid], [title], [intro], [content], [tags], [avtor], [adddate], [click], [comment])
VALUES (1, N'欢迎使用博客', N'这是第一篇文章。', N'<p>这是第一篇文章，可以在后台修改或删除。</p>', N'博客,欢迎', N'', GETDATE(), 0, 0)
GO
INSERT INTO [dbo].[tags] ([tagname], [aid]) VALUES (N'博客', 1)
GO
INSERT INTO [dbo].[tags] ([tagname], [aid]) VALUES (N'欢迎', 1)

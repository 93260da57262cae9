-- Tables of the API database that AccessDBHelper reads and writes (SQL Server, T-SQL).
CREATE TABLE [dbo].[SAccount] (
    [IDNO] varchar(20) NOT NULL PRIMARY KEY,
    [PerSecOrdCount] int NOT NULL,
    [ConnectionCount] int NOT NULL,
    [IsMulti] char(1) NOT NULL,
    [CustField] varchar(20) NULL,
    [IsTrade] char(1) NOT NULL,
    [LastLoginTime] datetime NULL,
    [LoginCountToday] int NULL,
    [LoginLimitADay] int NULL,
    [OrderCountToday] int NULL,
    [OrderLimitADay] int NULL
);
CREATE TABLE [dbo].[FAccount] (
    [IDNO] varchar(20) NOT NULL PRIMARY KEY,
    [PerSecOrdCount] int NOT NULL,
    [ConnectionCount] int NOT NULL,
    [IsMulti] char(1) NOT NULL,
    [CustField] varchar(20) NULL,
    [IsTrade] char(1) NOT NULL,
    [LastLoginTime] datetime NULL,
    [LoginCountToday] int NULL,
    [LoginLimitADay] int NULL,
    [OrderCountToday] int NULL,
    [OrderLimitADay] int NULL
);
CREATE TABLE [dbo].[FFAccount] (
    [IDNO] varchar(20) NOT NULL PRIMARY KEY,
    [PerSecOrdCount] int NOT NULL,
    [ConnectionCount] int NOT NULL,
    [IsMulti] char(1) NOT NULL,
    [CustField] varchar(20) NULL,
    [IsTrade] char(1) NOT NULL,
    [LastLoginTime] datetime NULL,
    [LoginCountToday] int NULL,
    [LoginLimitADay] int NULL,
    [OrderCountToday] int NULL,
    [OrderLimitADay] int NULL
);
CREATE TABLE [dbo].[FMultiAccount] (
    [IDNO] varchar(20) NOT NULL,
    [SubIDNO] varchar(20) NOT NULL,
    [SubNAME] nvarchar(50) NULL,
    [SubBHNO] varchar(10) NOT NULL,
    [SubCSEQ] varchar(10) NOT NULL
);
CREATE TABLE [dbo].[FFMultiAccount] (
    [IDNO] varchar(20) NOT NULL,
    [SubIDNO] varchar(20) NOT NULL,
    [SubNAME] nvarchar(50) NULL,
    [SubBHNO] varchar(10) NOT NULL,
    [SubCSEQ] varchar(10) NOT NULL
);
CREATE TABLE [dbo].[FFSubAccount] (
    [IDNO] varchar(20) NOT NULL,
    [SubCSEQ] varchar(10) NOT NULL,
    [PerSecondOrdCount] int NOT NULL,
    [ConnectionNumber] int NOT NULL,
    [CustField] varchar(20) NULL,
    [IsTrade] char(1) NOT NULL,
    PRIMARY KEY ([IDNO], [SubCSEQ])
);
CREATE TABLE [dbo].[SYS_VerifyLog] (
    [IDNO] varchar(20) NOT NULL,
    [IP] varchar(50) NULL,
    [Type] varchar(5) NOT NULL,
    [OrderMsg] nvarchar(2000) NULL,
    [CreateDate] datetime NOT NULL DEFAULT (GETDATE())
);
CREATE TABLE [dbo].[SYS_UserVersion] (
    [IDNO] varchar(20) NOT NULL,
    [MType] varchar(5) NOT NULL,
    [Version] varchar(20) NOT NULL,
    [CreateDate] datetime NULL,
    [UpdateDate] datetime NULL,
    PRIMARY KEY ([IDNO], [MType])
);
CREATE TABLE [dbo].[SOrderReceive] (
    [TDate] varchar(8) NOT NULL,
    [SerialNO] varchar(20) NOT NULL,
    [RegisterCode] varchar(20) NOT NULL,
    [UniqueKey] varchar(100) NOT NULL UNIQUE
);
CREATE TABLE [dbo].[FOrderReceive] (
    [TDate] varchar(8) NOT NULL,
    [SerialNO] varchar(20) NOT NULL,
    [RegisterCode] varchar(20) NOT NULL,
    [UniqueKey] varchar(100) NOT NULL UNIQUE
);
CREATE TABLE [dbo].[FFOrderReceive] (
    [TDate] varchar(8) NOT NULL,
    [SerialNO] varchar(20) NOT NULL,
    [RegisterCode] varchar(20) NOT NULL,
    [UniqueKey] varchar(100) NOT NULL UNIQUE
);

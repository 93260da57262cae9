-- Stand-in data for the SQL Server stand-in: account rows for the users of users.json.
INSERT INTO [dbo].[SAccount] (IDNO, PerSecOrdCount, ConnectionCount, IsMulti, CustField, IsTrade, LoginCountToday, LoginLimitADay, OrderCountToday, OrderLimitADay) VALUES ('A123456789', 5, 3, 'N', '', 'Y', 0, 100, 0, 1000);
INSERT INTO [dbo].[SAccount] (IDNO, PerSecOrdCount, ConnectionCount, IsMulti, CustField, IsTrade, LoginCountToday, LoginLimitADay, OrderCountToday, OrderLimitADay) VALUES ('B123456789', 5, 1, 'Y', '', 'Y', 0, 100, 0, 1000);
INSERT INTO [dbo].[SAccount] (IDNO, PerSecOrdCount, ConnectionCount, IsMulti, CustField, IsTrade, LoginCountToday, LoginLimitADay, OrderCountToday, OrderLimitADay) VALUES ('D123456789', 5, 3, 'N', '', 'Y', 0, 100, 0, 1000);
INSERT INTO [dbo].[SAccount] (IDNO, PerSecOrdCount, ConnectionCount, IsMulti, CustField, IsTrade, LoginCountToday, LoginLimitADay, OrderCountToday, OrderLimitADay) VALUES ('C123456789', 5, 3, 'N', '', 'N', 0, 100, 0, 1000);
INSERT INTO [dbo].[FAccount] (IDNO, PerSecOrdCount, ConnectionCount, IsMulti, CustField, IsTrade, LoginCountToday, LoginLimitADay, OrderCountToday, OrderLimitADay) VALUES ('F123456789', 10, 5, 'N', 'Y', 'Y', 0, 100, 0, 1000);
INSERT INTO [dbo].[FAccount] (IDNO, PerSecOrdCount, ConnectionCount, IsMulti, CustField, IsTrade, LoginCountToday, LoginLimitADay, OrderCountToday, OrderLimitADay) VALUES ('G123456789', 10, 5, 'Y', 'Y', 'Y', 0, 100, 0, 1000);
INSERT INTO [dbo].[FFAccount] (IDNO, PerSecOrdCount, ConnectionCount, IsMulti, CustField, IsTrade, LoginCountToday, LoginLimitADay, OrderCountToday, OrderLimitADay) VALUES ('F123456789', 10, 5, 'N', 'Y', 'Y', 0, 100, 0, 1000);
INSERT INTO [dbo].[FMultiAccount] (IDNO, SubIDNO, SubNAME, SubBHNO, SubCSEQ) VALUES ('G123456789', 'H123456789', '周七', 'F03', '6666666');
INSERT INTO [dbo].[FFSubAccount] (IDNO, SubCSEQ, PerSecondOrdCount, ConnectionNumber, CustField, IsTrade) VALUES ('F123456789', '8888881', 8, 2, 'N', 'Y');

-- Stand-in company database: the tables of SAP Business One and of the warehouse add-on that the
-- project's SQL and the stand-ins read, only the columns used (SQLite).

-- Sales orders
CREATE TABLE ORDR (DocEntry INT PRIMARY KEY, DocNum INT, DocStatus NCHAR(1) NOT NULL DEFAULT 'O', CardCode NVARCHAR(15), CardName NVARCHAR(100), DocDueDate DATE);
CREATE TABLE RDR1 (DocEntry INT NOT NULL, LineNum INT NOT NULL, ItemCode NVARCHAR(50), Quantity DOUBLE, OpenQty DOUBLE, WhsCode NVARCHAR(8), LineStatus NCHAR(1) NOT NULL DEFAULT 'O', PRIMARY KEY (DocEntry, LineNum));

-- Pick list proposals and pick lists
CREATE TABLE PMX_PLPH (DocEntry INT PRIMARY KEY, DocStatus NCHAR(1) NOT NULL DEFAULT 'O', PickListType NVARCHAR(20), DestStorLocCode NVARCHAR(50), Priority INT);
CREATE TABLE PMX_PLPL (DocEntry INT NOT NULL, LineNum INT NOT NULL, BaseType NVARCHAR(20), BaseEntry INT, BaseLine INT, ItemCode NVARCHAR(50), Quantity DOUBLE, PRIMARY KEY (DocEntry, LineNum));
CREATE TABLE PMX_PLHE (DocEntry INT PRIMARY KEY, DocStatus NCHAR(1) NOT NULL DEFAULT 'O');
CREATE TABLE PMX_PLLI (DocEntry INT NOT NULL, LineNum INT NOT NULL, BaseEntry INT, BaseLine INT, Quantity DOUBLE, PRIMARY KEY (DocEntry, LineNum));

-- Shipping types
CREATE TABLE OSHP (TrnspCode INT PRIMARY KEY, TrnspName NVARCHAR(40));

-- SAP's metadata: user fields, user tables, user-defined objects
CREATE TABLE CUFD (TableID NVARCHAR(20) NOT NULL, AliasID NVARCHAR(18) NOT NULL, Descr NVARCHAR(80), TypeID NCHAR(1), EditSize INT, EditType NCHAR(1), "NotNull" NCHAR(1), Dflt NVARCHAR(254), PRIMARY KEY (TableID, AliasID));
CREATE TABLE OUTB (TableName NVARCHAR(19) PRIMARY KEY, Descr NVARCHAR(30), ObjectType INT);
CREATE TABLE OUDO (Code NVARCHAR(20) PRIMARY KEY, Name NVARCHAR(100), TableName NVARCHAR(19), CanDefForm NCHAR(1), FindColumns NVARCHAR(254), FormColumns NVARCHAR(254));

-- The add-on's extensions and their parameters
CREATE TABLE PMX_EXTE (Code NVARCHAR(20) PRIMARY KEY, Name NVARCHAR(100), ClassName NVARCHAR(254), AssemblyName NVARCHAR(254), ParameterGroupCode NVARCHAR(20));
CREATE TABLE PMX_EXPA (Code NVARCHAR(50) PRIMARY KEY, Name NVARCHAR(100), ExtensionCode NVARCHAR(20), ConvertorCode NVARCHAR(20), DefaultValue NVARCHAR(254), GeneralParameterCode NVARCHAR(20), Sequence INT, ParameterCode NVARCHAR(20), Value NVARCHAR(254));

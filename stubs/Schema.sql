-- Stand-in company database: the tables of SAP Business One and of the warehouse add-on that the
-- project's SQL and the stand-ins read, only the columns used (SQLite).

-- Sales orders
CREATE TABLE ORDR (DocEntry INT PRIMARY KEY, DocNum INT, DocStatus NCHAR(1) NOT NULL DEFAULT 'O', CardCode NVARCHAR(15), CardName NVARCHAR(100), DocDueDate DATE,
    NumAtCard NVARCHAR(100), SlpCode INT, TrnspCode INT, TotalExpns DOUBLE, Confirmed NCHAR(1) DEFAULT 'Y', PickRmrk NVARCHAR(254));
CREATE TABLE RDR1 (DocEntry INT NOT NULL, LineNum INT NOT NULL, ItemCode NVARCHAR(50), Quantity DOUBLE, OpenQty DOUBLE, WhsCode NVARCHAR(8), LineStatus NCHAR(1) NOT NULL DEFAULT 'O', PRIMARY KEY (DocEntry, LineNum));

-- Pick list proposals and pick lists
CREATE TABLE PMX_PLPH (DocEntry INT PRIMARY KEY, DocStatus NCHAR(1) NOT NULL DEFAULT 'O', PickListType NVARCHAR(20), DestStorLocCode NVARCHAR(50), Priority INT);
CREATE TABLE PMX_PLPL (DocEntry INT NOT NULL, LineNum INT NOT NULL, BaseType NVARCHAR(20), BaseEntry INT, BaseLine INT, ItemCode NVARCHAR(50), Quantity DOUBLE, PRIMARY KEY (DocEntry, LineNum));
CREATE TABLE PMX_PLHE (DocEntry INT PRIMARY KEY, DocStatus NCHAR(1) NOT NULL DEFAULT 'O', PickListType NVARCHAR(20));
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

-- Business partners, sales employees
CREATE TABLE OCRD (CardCode NVARCHAR(15) PRIMARY KEY, CardName NVARCHAR(100), State1 NVARCHAR(3));
CREATE TABLE OSLP (SlpCode INT PRIMARY KEY, SlpName NVARCHAR(155));

-- Routes and their lines (pick lists PMX_PLHE and proposals PMX_PLPH)
CREATE TABLE PMX_ROHE (DocEntry INT PRIMARY KEY, DocStatus NCHAR(1) NOT NULL DEFAULT 'O', RouteDate DATE, Description NVARCHAR(100), NrOfLogUnits INT, ContainerStatus INT);
CREATE TABLE PMX_ROLI (DocEntry INT NOT NULL, LineNum INT NOT NULL, BaseType NVARCHAR(20), BaseEntry INT, PRIMARY KEY (DocEntry, LineNum));

-- User permissions
CREATE TABLE OUPT (PermId NVARCHAR(20) PRIMARY KEY, Name NVARCHAR(100), FormType NVARCHAR(20), Options NVARCHAR(30), ParentId NVARCHAR(20));

-- The company
CREATE TABLE OADM (CompnyName NVARCHAR(100), QtyDec INT);
INSERT INTO OADM (CompnyName, QtyDec) VALUES ('SBODemo US', 2);
CREATE TABLE PMX_OSCO (Code NVARCHAR(20) PRIMARY KEY, DefaultQualityStatusCodeCycleCounting NVARCHAR(8));
INSERT INTO PMX_OSCO (Code, DefaultQualityStatusCodeCycleCounting) VALUES ('COMPANY', 'RELEASED');

-- Items, item groups, units of measure
CREATE TABLE OITB (ItmsGrpCod INT PRIMARY KEY, ItmsGrpNam NVARCHAR(20));
CREATE TABLE OITM (ItemCode NVARCHAR(50) PRIMARY KEY, ItemName NVARCHAR(100), ItmsGrpCod INT, InvntryUom NVARCHAR(100), IUoMEntry INT,
    U_PMX_UOM2 NVARCHAR(20), U_PMX_LOCA NCHAR(1) NOT NULL DEFAULT 'N', CodeBars NVARCHAR(254), SWeight1 DOUBLE);
CREATE TABLE OUOM (UomEntry INT PRIMARY KEY, UomCode NVARCHAR(20));

-- Warehouses, storage locations, stock, batches, logistic units
CREATE TABLE PMX_OSWH (Code NVARCHAR(50) PRIMARY KEY, SboWhsCode NVARCHAR(8));
CREATE TABLE PMX_OSEL (Code NVARCHAR(50) PRIMARY KEY, PmxWhsCode NVARCHAR(50));
CREATE TABLE PMX_OSSL (Code NVARCHAR(50) PRIMARY KEY, NeedsToBeCounted NCHAR(1) NOT NULL DEFAULT 'N');
CREATE TABLE PMX_ITRI (InternalKey INTEGER PRIMARY KEY, ItemCode NVARCHAR(50), BatchNumber NVARCHAR(36), InternalBatchNumber NVARCHAR(36), BestBeforeDate DATE);
CREATE TABLE PMX_LUID (InternalKey INTEGER PRIMARY KEY, SSCC NVARCHAR(18), IsFullPallet NCHAR(1) NOT NULL DEFAULT 'N');
CREATE TABLE PMX_INVT (InternalKey INTEGER PRIMARY KEY, ItemCode NVARCHAR(50), StorLocCode NVARCHAR(50), ItemTransactionalInfoKey INT, LogUnitIdentKey INT,
    SSCC NVARCHAR(18), QualityStatusCode NVARCHAR(8), Quantity DOUBLE, QuantityUom2 DOUBLE);

-- Cycle count registrations
CREATE TABLE PMX_CCRE (InternalKey INTEGER PRIMARY KEY, ItemCode NVARCHAR(50), StorLocCode NVARCHAR(50), ItemTransactionalInfoKey INT, LogUnitIdentKey INT,
    SSCC NVARCHAR(18), QualityStatusCode NVARCHAR(8), CurrentStock DOUBLE, Difference DOUBLE, CurrentStockUom2 DOUBLE, DifferenceUom2 DOUBLE);

-- User queries (the host ships PMX_LOCATIONS) and formatted searches
CREATE TABLE OUQR (IntrnalKey INTEGER PRIMARY KEY, QName NVARCHAR(100), QString NVARCHAR(4000));
INSERT INTO OUQR (QName, QString) VALUES ('PMX_LOCATIONS', 'SELECT Code FROM PMX_OSSL ORDER BY Code');
CREATE TABLE CSHS (IndexID INT PRIMARY KEY, FormID NVARCHAR(20), ItemID NVARCHAR(50), ColID NVARCHAR(50), Action NCHAR(1), QueryId INT);

-- Norvotor pick list robot log
CREATE TABLE IF NOT EXISTS PMX_M_PRLO (
    InternalKey INTEGER PRIMARY KEY AUTOINCREMENT,
    BaseType NVARCHAR(20),
    BaseEntry INT,
    BaseLine INT,
    Message NVARCHAR(254),
    DocStatus NCHAR(1) NOT NULL,
    RobotRunNumber INT NOT NULL,
    RunType NVARCHAR(20)
)

-- EndOfLineDb: the tables and columns the repositories read and write (SQL Server, T-SQL).
-- Key columns named <Table>ID are IDENTITY where the repositories insert with autoIncrement.

CREATE TABLE dbo.Location (
	LocationID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	Name NVARCHAR(100) NOT NULL
);

CREATE TABLE dbo.MachineFamily (
	MachineFamilyID VARCHAR(50) NOT NULL PRIMARY KEY,
	MachineFamilyName NVARCHAR(100) NOT NULL
);

CREATE TABLE dbo.MachineModel (
	MachineModelID VARCHAR(50) NOT NULL,
	HexProductID VARCHAR(5) NOT NULL,
	MachineModelName NVARCHAR(100) NOT NULL,
	MachineFamilyID VARCHAR(50) NOT NULL REFERENCES dbo.MachineFamily(MachineFamilyID),
	PRIMARY KEY (MachineModelID, HexProductID)
);

CREATE TABLE dbo.EOLSession (
	SessionID UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
	UtcStartTime DATETIME2 NOT NULL,
	LocalComputerName NVARCHAR(100) NULL,
	Username NVARCHAR(100) NULL,
	LocationID INT NOT NULL,
	MachineModelName VARCHAR(50) NULL,
	MachineHexProductID VARCHAR(5) NULL,
	MachineSerialNumber VARCHAR(50) NULL,
	BarcodeModelName VARCHAR(50) NULL,
	BarcodeHexProductID VARCHAR(5) NULL,
	BarcodeSerialNumber VARCHAR(50) NULL,
	ConfigBarcodeScan NVARCHAR(500) NULL,
	SourceApplication VARCHAR(10) NULL -- ProductionApplication name: 'EOL', 'QC'
);

CREATE TABLE dbo.EOLSessionResult (
	SerialNumber VARCHAR(50) NOT NULL PRIMARY KEY
);

CREATE TABLE dbo.TestStatus (
	TestStatusID INT NOT NULL PRIMARY KEY, -- TestStatus values: 3 Pass, 4 Fail...
	Name VARCHAR(50) NOT NULL
);

INSERT INTO dbo.TestStatus (TestStatusID, Name) VALUES (1, 'NotRun'), (2, 'Running'), (3, 'Pass'), (4, 'Fail'),
	(5, 'Error'), (6, 'Canceled'), (7, 'NotApplicable'), (8, 'Warning'), (9, 'Minor'), (10, 'BlankTest'), (11, 'NotCompleted');

CREATE TABLE dbo.TestRun (
	TestRunID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	SessionID UNIQUEIDENTIFIER NOT NULL,
	SerialNumber VARCHAR(50) NULL,
	ModelName VARCHAR(50) NULL,
	HexProductID VARCHAR(5) NULL,
	StartTime DATETIME2 NOT NULL,
	EndTime DATETIME2 NULL,
	Status INT NOT NULL
);

CREATE TABLE dbo.ScriptContents (
	ScriptContentsID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	MD5 VARCHAR(24) NOT NULL,
	Script NVARCHAR(MAX) NULL
);

CREATE TABLE dbo.RetestReason (
	RetestReasonID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	Locale VARCHAR(10) NULL,
	MD5 VARCHAR(24) NOT NULL,
	ReasonText NVARCHAR(500) NULL
);

CREATE TABLE dbo.TestResult (
	TestResultID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	TestRunID INT NOT NULL REFERENCES dbo.TestRun(TestRunID),
	RetestReasonID INT NULL REFERENCES dbo.RetestReason(RetestReasonID),
	ScriptContentsID INT NOT NULL REFERENCES dbo.ScriptContents(ScriptContentsID),
	ExecutionTime DATETIME2 NOT NULL,
	TestName NVARCHAR(200) NULL,
	LogMessage NVARCHAR(500) NULL,
	LowValue NUMERIC(18,4) NULL,
	HighValue NUMERIC(18,4) NULL,
	MeasuredValue NUMERIC(18,4) NULL,
	Result NVARCHAR(200) NULL,
	Condition NVARCHAR(200) NULL,
	Status INT NOT NULL,
	DeviceName NVARCHAR(100) NULL,
	ElementName NVARCHAR(100) NULL,
	DeviceID INT NULL,
	ElementID INT NULL
);

CREATE TABLE dbo.FirmwareUpdateLog (
	FirmwareUpdateLogID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	UtcStartTime DATETIME2 NOT NULL,
	UtcEndTime DATETIME2 NULL,
	MachineSerialNumber VARCHAR(50) NULL,
	MachineModelName VARCHAR(50) NULL,
	MachineHexProductID VARCHAR(5) NULL,
	OldVersionNumber NUMERIC(18,4) NOT NULL,
	NewVersionNumber NUMERIC(18,4) NOT NULL,
	LocalComputerName NVARCHAR(100) NULL,
	LocationID INT NOT NULL,
	HexModuleID VARCHAR(5) NULL,
	ModuleName NVARCHAR(100) NULL,
	SessionID UNIQUEIDENTIFIER NULL
);

CREATE TABLE dbo.ComponentTrace (
	ComponentTraceID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	MachineSerialNumber VARCHAR(50) NOT NULL,
	ComponentName NVARCHAR(100) NOT NULL,
	ComponentSerialNumber NVARCHAR(100) NULL
);

CREATE TABLE dbo.ChecklistQuestion (
	ChecklistQuestionID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	SortOrder SMALLINT NOT NULL,
	ActiveStatus CHAR(1) NOT NULL, -- 'A' active, 'D' deleted
	EolAnswersAllowed VARCHAR(50) NULL,
	Inspection NVARCHAR(500) NULL,
	AcceptanceCriteria NVARCHAR(MAX) NULL,
	Method NVARCHAR(MAX) NULL
);

CREATE TABLE dbo.ChecklistQuestionTranslation (
	ChecklistQuestionTranslationID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	ChecklistQuestionID INT NOT NULL REFERENCES dbo.ChecklistQuestion(ChecklistQuestionID),
	Locale VARCHAR(10) NOT NULL,
	Inspection NVARCHAR(500) NULL,
	AcceptanceCriteria NVARCHAR(MAX) NULL,
	Method NVARCHAR(MAX) NULL
);

CREATE TABLE dbo.ChecklistQuestionMachineAssignment (
	ChecklistQuestionMachineAssignmentID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	ChecklistQuestionID INT NOT NULL REFERENCES dbo.ChecklistQuestion(ChecklistQuestionID),
	MachineModel VARCHAR(50) NOT NULL,
	HexProductID VARCHAR(5) NOT NULL,
	SortOrder SMALLINT NOT NULL
);

CREATE TABLE dbo.ChecklistQuestionLocationAssignment (
	ChecklistQuestionLocationAssignmentID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	ChecklistQuestionID INT NOT NULL REFERENCES dbo.ChecklistQuestion(ChecklistQuestionID),
	LocationID INT NOT NULL,
	EndOfLineCanUse BIT NOT NULL,
	QualityCanUse BIT NOT NULL
);

CREATE TABLE dbo.ChecklistQuestionFilterRuleSet (
	ChecklistQuestionFilterRuleSetID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	ChecklistQuestionID INT NOT NULL REFERENCES dbo.ChecklistQuestion(ChecklistQuestionID),
	ApplicationType VARCHAR(10) NOT NULL -- RuleSetApplicationType name, written by CustomMapper
);

CREATE TABLE dbo.ChecklistQuestionFilterRule (
	ChecklistQuestionFilterRuleID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	ChecklistQuestionFilterRuleSetID INT NOT NULL REFERENCES dbo.ChecklistQuestionFilterRuleSet(ChecklistQuestionFilterRuleSetID),
	SAPFieldCode VARCHAR(50) NOT NULL,
	SAPValueCode VARCHAR(50) NOT NULL
);

CREATE TABLE dbo.ChecklistQuestionImage (
	ChecklistQuestionImageID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	ChecklistQuestionID INT NOT NULL REFERENCES dbo.ChecklistQuestion(ChecklistQuestionID),
	ImageContents VARBINARY(MAX) NULL,
	Height INT NOT NULL,
	Width INT NOT NULL,
	ImageName NVARCHAR(200) NULL
);

CREATE TABLE dbo.ChecklistAnswer (
	ChecklistAnswerID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	ChecklistQuestionID INT NOT NULL REFERENCES dbo.ChecklistQuestion(ChecklistQuestionID),
	SessionID UNIQUEIDENTIFIER NOT NULL,
	Answer CHAR(1) NULL, -- 'R' rejected
	UtcAnswerTime DATETIME2 NOT NULL
);

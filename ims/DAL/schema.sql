-- 站点数据库结构，首次使用时创建。每个模板另有一张以其TableName命名的数据表：
-- ID INTEGER PRIMARY KEY, Builder TEXT, LastMender TEXT, Modified TEXT ('yyyy-MM-dd HH:mm:ss'), SecLevel INTEGER, 每个字段一列（列名为FieldName）
CREATE TABLE IF NOT EXISTS Templets (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  Name TEXT NOT NULL,
  TableName TEXT NOT NULL UNIQUE,
  DefaultView TEXT NOT NULL DEFAULT 'ViewData',  -- DataViews
  Querys TEXT,                                   -- JSON: List<RelatedQuery>
  Filters TEXT                                   -- JSON: List<Filter>
);
CREATE TABLE IF NOT EXISTS Fields (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  TempletId INTEGER NOT NULL REFERENCES Templets (ID),
  Name TEXT NOT NULL,
  FieldName TEXT NOT NULL CHECK (length(FieldName) BETWEEN 7 AND 21),
  DataType TEXT NOT NULL,                        -- DataType
  Argument TEXT,                                 -- DbType、SpecialText、BaseAttribute、Variable名称或查询来源字段ID
  DateTimeType TEXT NOT NULL DEFAULT 'YMD',
  NumberFormat TEXT,                             -- JSON: NumberFormat
  EnEditor INTEGER NOT NULL DEFAULT 0,
  InnerLink TEXT,                                -- JSON: InnerLink
  UNIQUE (TempletId, FieldName)
);
CREATE TABLE IF NOT EXISTS Dirs (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  DirName TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS UserPowers (
  UserName TEXT PRIMARY KEY,
  AllowSendMail INTEGER NOT NULL DEFAULT 0,
  AllowSendSms INTEGER NOT NULL DEFAULT 0,
  AllowPopHelper INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS HiddenFields (
  UserName TEXT NOT NULL,
  FieldId INTEGER NOT NULL REFERENCES Fields (ID),
  PRIMARY KEY (UserName, FieldId)
);
CREATE TABLE IF NOT EXISTS Profiles (
  UserName TEXT NOT NULL,
  PropertyName TEXT NOT NULL,
  StringValue TEXT,
  BinaryValue BLOB,
  PRIMARY KEY (UserName, PropertyName)
);
CREATE TABLE IF NOT EXISTS Users (
  pId TEXT PRIMARY KEY,
  Username TEXT NOT NULL,
  ApplicationName TEXT NOT NULL,
  Email TEXT,
  Comment TEXT,
  Password TEXT NOT NULL,
  PasswordQuestion TEXT,
  PasswordAnswer TEXT,
  IsApproved INTEGER,
  LastActivityDate DATETIME,
  LastLoginDate DATETIME,
  LastPasswordChangedDate DATETIME,
  CreationDate DATETIME,
  IsLockedOut INTEGER,
  LastLockedOutDate DATETIME,
  FailedPasswordAttemptCount INTEGER,
  FailedPasswordAttemptWindowStart DATETIME,
  FailedPasswordAnswerAttemptCount INTEGER,
  FailedPasswordAnswerAttemptWindowStart DATETIME
);

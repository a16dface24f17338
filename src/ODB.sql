-- Esquema de la base de dades ODB (SQL Server). Taules que nomena ODB.xml.

-- Dades del paletitzador llegides per OPC UA (taula original de l'optimitzador).
CREATE TABLE Paletitzador (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    Estat INT NULL,
    Alarma INT NULL,
    Cadencia REAL NULL,
    ProductesTotals INT NULL,
    EnllacVideo NVARCHAR(2000) NULL,
    Inici DATETIME NOT NULL
);
GO

-- Intervals d'estat del paletitzador (taula definitiva de l'optimitzador).
CREATE TABLE PaletitzadorEstats (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    Inici DATETIME NOT NULL,
    Final DATETIME NOT NULL,
    Duracio TIME NOT NULL,
    EstatId INT NULL,
    AlarmaId INT NULL,
    Cadencia REAL NULL,
    ProductesTotals INT NULL,
    EnllacVideo NVARCHAR(2000) NULL
);
GO

-- Alarmes rebudes pel protocol TCP, amb l'enllaç als vídeos. Es manté: les files antigues passen a AlarmesBackup.
CREATE TABLE Alarmes (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    AlarmaId INT NULL,
    Estat INT NULL,
    Temperatura REAL NULL,
    Comptador INT NULL,
    EnllacVideo NVARCHAR(2000) NULL,
    Inici DATETIME NOT NULL,
    [timestamp] DATETIME NOT NULL DEFAULT GETDATE()
);
GO

CREATE TABLE AlarmesBackup (
    ID INT NOT NULL,
    AlarmaId INT NULL,
    Estat INT NULL,
    Temperatura REAL NULL,
    Comptador INT NULL,
    EnllacVideo NVARCHAR(2000) NULL,
    Inici DATETIME NOT NULL,
    [timestamp] DATETIME NOT NULL
);
GO

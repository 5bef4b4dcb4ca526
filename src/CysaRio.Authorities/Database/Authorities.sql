CREATE TABLE AuthorityLocations (
    AuthorityLocationId INT IDENTITY(1,1) PRIMARY KEY,
    LocationName NVARCHAR(100) NOT NULL
);

CREATE TABLE AuthorityDepartments (
    AuthorityDepartmentId INT IDENTITY(1,1) PRIMARY KEY,
    AuthorityLocationId INT NOT NULL,
    DepartmentName NVARCHAR(100) NOT NULL,
    DateAdded DATETIME NOT NULL DEFAULT GETDATE(),
    LastModified DATETIME NOT NULL DEFAULT GETDATE()
);

CREATE TABLE AuthorityRoles (
    AuthorityRoleId INT IDENTITY(1,1) PRIMARY KEY,
    AuthorityDepartmentId INT NOT NULL,
    RoleName NVARCHAR(100) NOT NULL,
    DateAdded DATETIME NOT NULL DEFAULT GETDATE(),
    LastModified DATETIME NOT NULL DEFAULT GETDATE()
);

CREATE TABLE AuthorityProfiles (
    AuthorityProfileId INT IDENTITY(1,1) PRIMARY KEY,
    AuthorityLocationId INT NOT NULL,
    AuthorityDepartmentId INT NOT NULL,
    AuthorityRoleId INT NOT NULL
);

CREATE TABLE AuthorityGroups (
    AuthorityGroupId INT IDENTITY(1,1) PRIMARY KEY,
    CategoryName NVARCHAR(200) NOT NULL
);

CREATE TABLE Authorities (
    AuthorityId INT IDENTITY(1,1) PRIMARY KEY,
    AuthorityGroupId INT NOT NULL,
    Authority NVARCHAR(100) NOT NULL,
    [Description] NVARCHAR(MAX) NULL,
    DateAdded DATETIME NOT NULL DEFAULT GETDATE(),
    LastModified DATETIME NOT NULL DEFAULT GETDATE()
);

CREATE TABLE AuthorityProfileAssignments (
    AuthorityProfileId INT NOT NULL,
    AuthorityId INT NOT NULL,
    PRIMARY KEY (AuthorityProfileId, AuthorityId)
);

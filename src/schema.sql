-- The DapperStart database: the tables, procedures and sample rows that the controllers use.
-- Customer, TVP_Customer and Customer_Seed are created by SeedController itself.
CREATE TABLE Inventory (Id INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(50), Price FLOAT, Quantity INT);
CREATE TABLE Employee (Id INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(50));
CREATE TABLE Address (Id INT IDENTITY(1,1) PRIMARY KEY, EmployeeId INT, Street NVARCHAR(100));
CREATE TABLE Invoice (Id INT IDENTITY(1,1) PRIMARY KEY, Number NVARCHAR(50));
CREATE TABLE InvoiceDetail (InvoiceId INT, Description NVARCHAR(100));
CREATE TABLE School (Id INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(100), City NVARCHAR(100));
CREATE TABLE SchoolDetail (SchoolId INT PRIMARY KEY, PrincipalName NVARCHAR(100), EstablishYear INT, Address NVARCHAR(200), Level NVARCHAR(50), Telephone NVARCHAR(50), TotalStudent INT);
CREATE TABLE Teacher (Id INT IDENTITY(1,1) PRIMARY KEY, SchoolId INT, Name NVARCHAR(100), Address NVARCHAR(200), Qualification NVARCHAR(100), Salary INT);

INSERT INTO Inventory (Name, Price, Quantity) VALUES ('Shirts', 19, 20), ('Pants', 25, 30), ('Coats', 69, 200);
INSERT INTO Employee (Name) VALUES ('Jordan');
INSERT INTO Address (EmployeeId, Street) VALUES (1, '12 Main Street'), (1, '40 Park Avenue');
INSERT INTO Invoice (Number) VALUES ('INV-001');
INSERT INTO InvoiceDetail (InvoiceId, Description) VALUES (1, 'Ten shirts');
GO
CREATE PROCEDURE CreateInventory @Name NVARCHAR(50), @Price FLOAT, @Quantity INT
AS
BEGIN
    INSERT INTO Inventory (Name, Price, Quantity) VALUES (@Name, @Price, @Quantity);
END
GO
CREATE PROCEDURE SelectInventory @Quantity INT
AS
BEGIN
    SELECT * FROM Inventory WHERE Quantity = @Quantity;
END
GO
CREATE PROCEDURE CreateUpdateSchoolDetail @SchoolId INT, @PrincipalName NVARCHAR(100), @EstablishYear INT,
    @Address NVARCHAR(200), @Level NVARCHAR(50), @Telephone NVARCHAR(50), @TotalStudent INT
AS
BEGIN
    UPDATE SchoolDetail SET PrincipalName = @PrincipalName, EstablishYear = @EstablishYear, Address = @Address,
        Level = @Level, Telephone = @Telephone, TotalStudent = @TotalStudent
    WHERE SchoolId = @SchoolId;
    INSERT INTO SchoolDetail (SchoolId, PrincipalName, EstablishYear, Address, Level, Telephone, TotalStudent)
    SELECT @SchoolId, @PrincipalName, @EstablishYear, @Address, @Level, @Telephone, @TotalStudent
    WHERE NOT EXISTS (SELECT 1 FROM SchoolDetail WHERE SchoolId = @SchoolId);
END

-- Stand-in for the program's real database (the groupware server's Access database on the
-- customer's machine): the tables and columns that Form1's SQL reads, deletes from or updates.
CREATE DATABASE WorkgroupShare;
USE WorkgroupShare;

CREATE TABLE Appointments (ID INT, Name VARCHAR(255), Folder INT, Start DATETIME, Duration INT);
CREATE TABLE Tasks (ID INT, Name VARCHAR(255), Folder INT, Start DATETIME, Deadline DATETIME,
	Completed DATETIME, Status INT, PercentageComplete INT, Priority INT);
CREATE TABLE NoteItems (ID INT, Name VARCHAR(255), Folder INT, Color INT, Categories VARCHAR(255));
CREATE TABLE Contacts (ID INT, Name VARCHAR(255), Folder INT, Company VARCHAR(255),
	FileAs VARCHAR(255), Title VARCHAR(255), FirstName VARCHAR(255), MiddleName VARCHAR(255),
	LastName VARCHAR(255), JobTitle VARCHAR(255));
CREATE TABLE MailMessages (ID INT, Name VARCHAR(255), Folder INT, MessageID VARCHAR(255),
	Sender VARCHAR(255), Size INT);

CREATE TABLE Notes (OwnerID INT, OwnerTable VARCHAR(64), Text TEXT);
CREATE TABLE Addresses (OwnerID INT, OwnerTable VARCHAR(64), Address1 VARCHAR(255),
	Address2 VARCHAR(255), Address3 VARCHAR(255), Address4 VARCHAR(255), Town VARCHAR(255),
	County VARCHAR(255), Country VARCHAR(255), Postcode VARCHAR(64));
CREATE TABLE EmailAddresses (OwnerID INT, OwnerTable VARCHAR(64));
CREATE TABLE PhoneNumbers (OwnerID INT, OwnerTable VARCHAR(64));

CREATE TABLE Folders (LastItemUpdate DATETIME);

-- Stand-in for the Renvetra server database (the real server cannot be had): the tables and columns
-- that ServerDatabaseService reads. Load it into the database that ServerConnectionString names:
--   CREATE DATABASE renvetra;  then this file into it.

CREATE TABLE accounts (
    account_id VARCHAR(64) PRIMARY KEY,
    renvetraID VARCHAR(64) NULL,
    name VARCHAR(255) NOT NULL DEFAULT '',
    companyName VARCHAR(255) NOT NULL DEFAULT '',
    email VARCHAR(255) NOT NULL DEFAULT '',
    address VARCHAR(255) NOT NULL DEFAULT '',
    houseNumber VARCHAR(32) NOT NULL DEFAULT '',
    zipCode VARCHAR(32) NOT NULL DEFAULT '',
    city VARCHAR(255) NOT NULL DEFAULT '',
    countryCode VARCHAR(8) NOT NULL DEFAULT ''
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE shipping (
    id INT AUTO_INCREMENT PRIMARY KEY,
    account_id VARCHAR(64) NOT NULL,
    packageNumber VARCHAR(64) NULL,
    tracking_id VARCHAR(64) NULL,
    INDEX (packageNumber),
    INDEX (tracking_id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE pickupAddress (
    id INT AUTO_INCREMENT PRIMARY KEY,
    account_id VARCHAR(64) NOT NULL,
    name VARCHAR(255) NOT NULL DEFAULT '',
    address VARCHAR(255) NOT NULL DEFAULT '',
    houseNumber VARCHAR(32) NOT NULL DEFAULT '',
    zipCode VARCHAR(32) NOT NULL DEFAULT '',
    city VARCHAR(255) NOT NULL DEFAULT ''
) DEFAULT CHARSET = utf8mb4;

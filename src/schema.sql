-- Datenbankschema des Rechnungstools (MariaDB).
-- Anlegen: CREATE DATABASE rechnungsmanager; dann diese Datei in die Datenbank einspielen.
-- nummernkreis und user_settings legt das Programm beim Start selbst an (UpdateDbStructure).

CREATE TABLE rechnungen (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    contactID VARCHAR(255) NOT NULL DEFAULT '',
    gepardKundennummer VARCHAR(255) NOT NULL DEFAULT '',
    belegNr BIGINT NOT NULL DEFAULT 0,
    belegDatum DATETIME NULL,
    paketnummer VARCHAR(255) NOT NULL DEFAULT '',
    datum DATETIME NULL,
    abrGewicht DECIMAL(12,3) NOT NULL DEFAULT 0,
    nettobetrag DECIMAL(12,2) NOT NULL DEFAULT 0,
    steuer VARCHAR(255) NOT NULL DEFAULT '',
    artikelNr BIGINT NULL,
    bezeichnung VARCHAR(255) NOT NULL DEFAULT '',
    referenz VARCHAR(255) NOT NULL DEFAULT '',
    frankatur VARCHAR(255) NOT NULL DEFAULT '',
    land VARCHAR(255) NOT NULL DEFAULT '',
    plz VARCHAR(255) NOT NULL DEFAULT '',
    ort VARCHAR(255) NOT NULL DEFAULT '',
    strasse VARCHAR(255) NOT NULL DEFAULT '',
    hausnummer VARCHAR(255) NOT NULL DEFAULT '',
    name VARCHAR(255) NOT NULL DEFAULT '',
    dateiname VARCHAR(255) NOT NULL DEFAULT '',
    paketServiceID INT NOT NULL DEFAULT 0,
    INDEX (paketnummer)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE landzone (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    Jahr VARCHAR(255) NOT NULL DEFAULT 2024,
    Zone INT NOT NULL,
    Land VARCHAR(255) NOT NULL,
    paketServiceID INT NOT NULL
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE zoneprice (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    Jahr VARCHAR(255) NOT NULL DEFAULT 2024,
    Zone INT NOT NULL,
    Gewicht DOUBLE NOT NULL DEFAULT 0,
    OriginalPrice DOUBLE NOT NULL,
    Price DOUBLE NOT NULL,
    paketServiceID INT NOT NULL,
    usingWeight TINYINT(1) NOT NULL DEFAULT 0,
    weightFrom DOUBLE NOT NULL DEFAULT 0,
    weightTo DOUBLE NOT NULL DEFAULT 0,
    usingSCountry TINYINT(1) NOT NULL DEFAULT 0,
    sCountry VARCHAR(255) NOT NULL DEFAULT ''
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE zusatzpreis (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    Jahr VARCHAR(255) NOT NULL DEFAULT 2024,
    bezeichnung VARCHAR(255) NOT NULL DEFAULT '',
    price DOUBLE NOT NULL DEFAULT 0,
    productNumber BIGINT NOT NULL,
    paketServiceID INT NOT NULL
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE kundennummer (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    kundennummerLieferdienst BIGINT NOT NULL,
    kundennummerMerk INT NOT NULL,
    beschreibung VARCHAR(255) NOT NULL DEFAULT '',
    paketServiceID INT NOT NULL
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE kundentypen (
    Typ VARCHAR(255)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE kunden (
    kundenID INT AUTO_INCREMENT PRIMARY KEY,
    kundennummer INT NOT NULL DEFAULT 0,
    firmenname VARCHAR(255) NOT NULL DEFAULT '',
    anrede VARCHAR(255) NOT NULL DEFAULT '',
    titel VARCHAR(255) NOT NULL DEFAULT '',
    vorname VARCHAR(255) NOT NULL DEFAULT '',
    nachname VARCHAR(255) NOT NULL DEFAULT '',
    hausnummer VARCHAR(255) NOT NULL DEFAULT '',
    strasse VARCHAR(255) NOT NULL DEFAULT '',
    plz VARCHAR(255) NOT NULL DEFAULT '',
    ort VARCHAR(255) NOT NULL DEFAULT '',
    land VARCHAR(255) NOT NULL DEFAULT '',
    email VARCHAR(255) NOT NULL DEFAULT '',
    telefon VARCHAR(255) NOT NULL DEFAULT '',
    homepage VARCHAR(255) NOT NULL DEFAULT '',
    typ VARCHAR(255) NOT NULL DEFAULT '',
    bemerkung TEXT NOT NULL DEFAULT '',
    date DATE NOT NULL DEFAULT (CURRENT_DATE),
    status INT NOT NULL DEFAULT 1
) DEFAULT CHARSET = utf8mb4;

-- Keine Spalte darf in kunden, werbeaktionen und kunden_werbeaktionen gleich heissen (SearchKunden).
CREATE TABLE werbeaktionen (
    werbeaktionenID INT AUTO_INCREMENT PRIMARY KEY,
    aktion VARCHAR(255) NOT NULL,
    beschreibung VARCHAR(255) NOT NULL DEFAULT '',
    visible TINYINT(1) NOT NULL DEFAULT 1
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE kunden_werbeaktionen (
    kunden_werbeaktionenID INT AUTO_INCREMENT PRIMARY KEY,
    kunden_ID INT NOT NULL,
    werbeaktion_ID INT NOT NULL,
    datum DATE NOT NULL
) DEFAULT CHARSET = utf8mb4;

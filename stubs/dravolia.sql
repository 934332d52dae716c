-- Stand-in for Dravolia's database, for the tests on Linux: the one table and row that QuavoVel reads,
-- and the user that the tests' repertorium.ini names. Load it as root: mariadb < stubs/dravolia.sql
SET NAMES utf8mb4;
CREATE DATABASE IF NOT EXISTS dravolia CHARACTER SET utf8mb4;
CREATE TABLE IF NOT EXISTS dravolia.KONFIGURACJA (
    NAZWISKO_NOTARIUSZA VARCHAR(100) NOT NULL,
    WERSJA_DB VARCHAR(20) NOT NULL
);
DELETE FROM dravolia.KONFIGURACJA;
INSERT INTO dravolia.KONFIGURACJA VALUES ('Żółkiewska', '7.3');
CREATE USER IF NOT EXISTS 'dravolia'@'localhost' IDENTIFIED BY 'repertorium';
GRANT SELECT ON dravolia.* TO 'dravolia'@'localhost';

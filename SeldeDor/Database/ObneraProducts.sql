-- Sample OBNERA product database read by SqliteController (SELECT * FROM each table; the
-- columns are read by position, so their order below must not change).
-- Build: sqlite3 ObneraProducts.db < ObneraProducts.sql
-- Units: lengths in metres, thicknesses and safety distances (minCcMm) in millimetres, mat width
-- in whole millimetres, resistance in ohms, power in whole watts, voltage in volts.

DROP TABLE IF EXISTS cableFamily;
DROP TABLE IF EXISTS cableVariant;
DROP TABLE IF EXISTS matFamily;
DROP TABLE IF EXISTS matVariant;

CREATE TABLE cableFamily (
    primaryKeyId     INTEGER PRIMARY KEY,
    productCode      TEXT    NOT NULL,
    descriptionGer   TEXT    NOT NULL,
    descriptionEng   TEXT    NOT NULL,
    type             TEXT    NOT NULL,  -- 'TwinCable'
    applicationType  TEXT    NOT NULL,  -- 'Indoor' or 'Outdoor'
    coldCableLengthM REAL    NOT NULL,
    cableThicknessMm REAL    NOT NULL,
    minCcMm          REAL    NOT NULL,  -- safety distance
    voltageV         INTEGER NOT NULL
);

CREATE TABLE cableVariant (
    primaryKeyId     INTEGER PRIMARY KEY,
    familyId         INTEGER NOT NULL REFERENCES cableFamily (primaryKeyId),
    productCode      TEXT    NOT NULL,
    descriptionGer   TEXT    NOT NULL,
    descriptionEng   TEXT    NOT NULL,
    articleId        TEXT    NOT NULL,
    cableLengthM     REAL    NOT NULL,
    resistance       REAL    NOT NULL,
    activePower      INTEGER NOT NULL
);

CREATE TABLE matFamily (
    primaryKeyId            INTEGER PRIMARY KEY,
    productCode             TEXT    NOT NULL,
    descriptionGer          TEXT    NOT NULL,
    descriptionEng          TEXT    NOT NULL,
    type                    TEXT    NOT NULL,  -- 'TwinMat'
    applicationType         TEXT    NOT NULL,  -- 'Indoor' or 'Outdoor'
    coldCableLengthM        REAL    NOT NULL,
    cableThicknessMm        REAL    NOT NULL,
    minCcMm                 REAL    NOT NULL,  -- safety distance
    matThicknessMm          REAL    NOT NULL,
    cableLengthPerMatMeterM REAL    NOT NULL,
    matWidthMm              INTEGER NOT NULL,
    voltageV                INTEGER NOT NULL
);

CREATE TABLE matVariant (
    primaryKeyId     INTEGER PRIMARY KEY,
    familyId         INTEGER NOT NULL REFERENCES matFamily (primaryKeyId),
    productCode      TEXT    NOT NULL,
    descriptionGer   TEXT    NOT NULL,
    descriptionEng   TEXT    NOT NULL,
    articleId        TEXT    NOT NULL,
    matLengthM       REAL    NOT NULL,
    cableLengthM     REAL    NOT NULL,
    resistance       REAL    NOT NULL,
    activePower      INTEGER NOT NULL
);

INSERT INTO cableFamily VALUES
    (1, 'OBN-TC10', 'OBNERA Heizkabel 10 W/m, innen',  'OBNERA heating cable 10 W/m, indoor',  'TwinCable', 'Indoor',  2.5, 6.0, 50.0, 230),
    (2, 'OBN-TC20', 'OBNERA Heizkabel 20 W/m, außen',  'OBNERA heating cable 20 W/m, outdoor', 'TwinCable', 'Outdoor', 4.0, 7.0, 80.0, 230);

INSERT INTO cableVariant VALUES
    (1, 1, 'OBN-TC10-10', 'OBNERA Heizkabel 10 W/m, 10 m, 100 W', 'OBNERA heating cable 10 W/m, 10 m, 100 W', '140F1010', 10.0, 529.0, 100),
    (2, 1, 'OBN-TC10-15', 'OBNERA Heizkabel 10 W/m, 15 m, 150 W', 'OBNERA heating cable 10 W/m, 15 m, 150 W', '140F1015', 15.0, 352.7, 150),
    (3, 1, 'OBN-TC10-20', 'OBNERA Heizkabel 10 W/m, 20 m, 200 W', 'OBNERA heating cable 10 W/m, 20 m, 200 W', '140F1020', 20.0, 264.5, 200),
    (4, 1, 'OBN-TC10-30', 'OBNERA Heizkabel 10 W/m, 30 m, 300 W', 'OBNERA heating cable 10 W/m, 30 m, 300 W', '140F1030', 30.0, 176.3, 300),
    (5, 2, 'OBN-TC20-10', 'OBNERA Heizkabel 20 W/m, 10 m, 200 W', 'OBNERA heating cable 20 W/m, 10 m, 200 W', '140F2010', 10.0, 264.5, 200),
    (6, 2, 'OBN-TC20-15', 'OBNERA Heizkabel 20 W/m, 15 m, 300 W', 'OBNERA heating cable 20 W/m, 15 m, 300 W', '140F2015', 15.0, 176.3, 300),
    (7, 2, 'OBN-TC20-20', 'OBNERA Heizkabel 20 W/m, 20 m, 400 W', 'OBNERA heating cable 20 W/m, 20 m, 400 W', '140F2020', 20.0, 132.3, 400);

INSERT INTO matFamily VALUES
    (3, 'OBN-TM100', 'OBNERA Heizmatte 100 W/m², innen', 'OBNERA heating mat 100 W/m², indoor',  'TwinMat', 'Indoor',  2.0, 3.5, 50.0, 3.0, 2.0, 500, 230),
    (4, 'OBN-TM300', 'OBNERA Heizmatte 300 W/m², außen', 'OBNERA heating mat 300 W/m², outdoor', 'TwinMat', 'Outdoor', 4.0, 6.0, 80.0, 6.5, 2.0, 500, 230);

INSERT INTO matVariant VALUES
    (1, 3, 'OBN-TM100-2', 'OBNERA Heizmatte 100 W/m², 0,5 x 2 m, 100 W', 'OBNERA heating mat 100 W/m², 0.5 x 2 m, 100 W', '140F3002', 2.0, 4.0, 529.0, 100),
    (2, 3, 'OBN-TM100-3', 'OBNERA Heizmatte 100 W/m², 0,5 x 3 m, 150 W', 'OBNERA heating mat 100 W/m², 0.5 x 3 m, 150 W', '140F3003', 3.0, 6.0, 352.7, 150),
    (3, 3, 'OBN-TM100-4', 'OBNERA Heizmatte 100 W/m², 0,5 x 4 m, 200 W', 'OBNERA heating mat 100 W/m², 0.5 x 4 m, 200 W', '140F3004', 4.0, 8.0, 264.5, 200),
    (4, 4, 'OBN-TM300-2', 'OBNERA Heizmatte 300 W/m², 0,5 x 2 m, 300 W', 'OBNERA heating mat 300 W/m², 0.5 x 2 m, 300 W', '140F4002', 2.0, 4.0, 176.3, 300),
    (5, 4, 'OBN-TM300-3', 'OBNERA Heizmatte 300 W/m², 0,5 x 3 m, 450 W', 'OBNERA heating mat 300 W/m², 0.5 x 3 m, 450 W', '140F4003', 3.0, 6.0, 117.6, 450),
    (6, 4, 'OBN-TM300-4', 'OBNERA Heizmatte 300 W/m², 0,5 x 4 m, 600 W', 'OBNERA heating mat 300 W/m², 0.5 x 4 m, 600 W', '140F4004', 4.0, 8.0, 88.2, 600);

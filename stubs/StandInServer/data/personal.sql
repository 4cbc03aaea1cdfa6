-- STAND-IN: schema and data of the personal.db (one pharmacy's own drug notes) the stand-in serves;
-- the drug-DB delta changes are read from the same rows. Tables as 002's PersonalDBContext maps them.
CREATE TABLE PharmProductMappings (BizNo TEXT NOT NULL, PharmCode TEXT NOT NULL, ProductCode TEXT, 등록일 TEXT, PRIMARY KEY (BizNo, PharmCode));
CREATE TABLE 낱알식별정보 (표준코드 TEXT NOT NULL, 약국사업자등록번호 TEXT NOT NULL, modifyAt TEXT, modifyUser TEXT, modifyUserType INTEGER,
    modifyUserIPAddress TEXT, 약이미지 TEXT, CROP_IMAGE TEXT, REMOVEBG_IMAGE TEXT, RESIZE_IMAGE TEXT, CROP_IMAGE2 TEXT, ResizeFileName TEXT,
    RemoveBgFileName TEXT, CropFileName TEXT, ConfirmFileName TEXT, Base64FileName TEXT, IsUpdated INTEGER, isDeleted INTEGER,
    약품장축길이 TEXT, 약품단축길이 TEXT, 표시앞 TEXT, 표시뒤 TEXT, 색상앞 TEXT, 색상뒤 TEXT, PRIMARY KEY (표준코드, 약국사업자등록번호));
CREATE INDEX IX_낱알식별정보_약국사업자등록번호 ON 낱알식별정보 (약국사업자등록번호);
CREATE TABLE 약품부가정보 (표준코드 TEXT NOT NULL, 약국사업자등록번호 TEXT NOT NULL, 효능설명 TEXT, 복약지도 TEXT, 약효분류 TEXT, ATC코드 TEXT,
    isDeleted INTEGER, 고갈영양소영문 TEXT, 간편복약안내 TEXT, 등록일 TEXT, 복용법ID INTEGER, modifyAt TEXT, modifyUser TEXT,
    modifyUserType INTEGER, modifyUserIPAddress TEXT, 출력제외 BOOLEAN DEFAULT FALSE, PRIMARY KEY (표준코드, 약국사업자등록번호));
CREATE TABLE 약사어드바이스 (어드바이스_일련번호 INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, 약국사업자등록번호 TEXT, 조합명 TEXT, 어드바이스 TEXT,
    어드바이스이미지 TEXT, 등록일 TEXT, modifyAt TEXT, modifyUser TEXT, modifyUserType INTEGER, modifyUserIPAddress TEXT);
CREATE TABLE 조합 (어드바이스_일련번호 INTEGER NOT NULL, 조합순번 INTEGER NOT NULL, 표준코드 TEXT NOT NULL, modifyAt TEXT, modifyUser TEXT,
    modifyUserType INTEGER, modifyUserIPAddress TEXT, 등록일 TEXT, PRIMARY KEY (어드바이스_일련번호, 조합순번, 표준코드));
CREATE TABLE 약품부가정보_터울픽토그램 (표준코드 TEXT NOT NULL, 약국사업자등록번호 TEXT NOT NULL, 픽토그램Code TEXT NOT NULL, 등록일 TEXT NULL,
    modifyAt TEXT NULL, modifyUser TEXT NULL, modifyUserType INTEGER NULL, modifyUserIPAddress TEXT NULL, PRIMARY KEY (표준코드, 약국사업자등록번호, 픽토그램Code));
CREATE TABLE MissingCodeWorkHistories (Id INTEGER NOT NULL PRIMARY KEY, MissingCodeWorkId INTEGER NOT NULL, WorkType INTEGER NOT NULL, BizNo TEXT NULL,
    EdiCode TEXT NULL, ProductCode TEXT NULL, CreationDateTime TEXT NULL, OriginalDrugName TEXT NULL);
CREATE INDEX IX_MissingCodeWorkHistories_BizNo_OriginalDrugName_WorkType ON MissingCodeWorkHistories (BizNo, OriginalDrugName, WorkType);

INSERT INTO PharmProductMappings (BizNo, PharmCode, ProductCode, 등록일) VALUES ('1018212345', 'TC0001', '198900215', '2025-02-10 00:00:00');
INSERT INTO 낱알식별정보 (표준코드, 약국사업자등록번호, modifyAt, modifyUser, modifyUserType, Base64FileName, IsUpdated, isDeleted,
    약품장축길이, 약품단축길이, 표시앞, 표시뒤, 색상앞, 색상뒤) VALUES
 ('671800060', '1018212345', '2025-02-10 09:30:00', 'standin', 1, 'base64.txt', 0, 0, '8.0', '8.0', 'NV', '5', '하양', '하양');
INSERT INTO 약품부가정보 (표준코드, 약국사업자등록번호, 효능설명, 복약지도, 약효분류, ATC코드, isDeleted, 고갈영양소영문, 간편복약안내, 등록일,
    복용법ID, modifyAt, modifyUser, modifyUserType, 출력제외) VALUES
 ('645300650', '1018212345', '해열, 진통', '공복을 피해 복용하세요.', '해열진통제', 'N02BE01', 0, NULL, '열날 때 4~6시간 간격으로 드세요.', '2025-02-10 00:00:00',
  1, '2025-02-10 09:30:00', 'standin', 1, 0);
INSERT INTO 약사어드바이스 (어드바이스_일련번호, 약국사업자등록번호, 조합명, 어드바이스, 등록일, modifyAt, modifyUser, modifyUserType) VALUES
 (1, '1018212345', '혈압약+고지혈증약', '두 약 모두 자몽주스를 피하고, 매일 같은 시간에 드세요.', '2025-02-10 00:00:00', '2025-02-10 09:30:00', 'standin', 1);
INSERT INTO 조합 (어드바이스_일련번호, 조합순번, 표준코드, modifyAt, modifyUser, modifyUserType, 등록일) VALUES
 (1, 1, '671800060', '2025-02-10 09:30:00', 'standin', 1, '2025-02-10 00:00:00'),
 (1, 2, '671803540', '2025-02-10 09:30:00', 'standin', 1, '2025-02-10 00:00:00');
INSERT INTO 약품부가정보_터울픽토그램 (표준코드, 약국사업자등록번호, 픽토그램Code, 등록일, modifyAt, modifyUser, modifyUserType) VALUES
 ('645300650', '1018212345', 'PG02', '2025-02-10 00:00:00', '2025-02-10 09:30:00', 'standin', 1);

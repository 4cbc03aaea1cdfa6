-- STAND-IN: schema and a small data set for the druginfo.db the stand-in server builds and serves.
-- Tables and columns are those 002's DrugInfoDBContext entities and RaltavelPrescriptionsMapper read.
CREATE TABLE ProductInfos (
    ProductCode TEXT NOT NULL PRIMARY KEY, ItemStandardCode TEXT, EdiCode TEXT, Name TEXT, NameEdited TEXT, NameEng TEXT,
    ManufacturerId INTEGER, Type TEXT, MasterIngredientCode TEXT, IngredientCode TEXT, IngredientCodeWithoutStrength TEXT,
    DosageForm TEXT, DosageFormName TEXT, DosageType TEXT, MfdsCode TEXT, AtcCode TEXT, Standard TEXT, Unit TEXT, UnitEn TEXT,
    CoverType TEXT, DepletedNutrients TEXT, CreationDateTime TEXT, ModificationDate TEXT, ModifiedBy TEXT, DataSource INTEGER,
    IsUpdated INTEGER, 약품장축길이 TEXT, 약품단축길이 TEXT, 표시앞 TEXT, 표시뒤 TEXT, 색상앞 TEXT, 색상뒤 TEXT,
    식별표시코드앞 TEXT, 식별표시코드뒤 TEXT, Resize INTEGER, RemoveBg INTEGER, Crop INTEGER, Confirm INTEGER, Base64 INTEGER,
    BackResize INTEGER, BackRemoveBg INTEGER, BackCrop INTEGER, BackConfirm INTEGER, BackBase64 INTEGER);
CREATE TABLE ProductCodeEdiMappings (ProductCode TEXT NOT NULL, EdiCode TEXT NOT NULL, CreationDateTime TEXT, ModifiedBy TEXT, DataSource INTEGER,
    PRIMARY KEY (ProductCode, EdiCode));
CREATE TABLE ProductCodeDikMappings (ProductCode TEXT NOT NULL, DikCode TEXT NOT NULL, CreationDateTime TEXT, ModifiedBy TEXT, DataSource INTEGER,
    PRIMARY KEY (ProductCode, DikCode));
CREATE TABLE 터울주성분 (심평원성분코드 TEXT NOT NULL PRIMARY KEY, 성분명 TEXT, 약품분류ID INTEGER, 약효설명ID INTEGER, 고갈영양소영문 TEXT,
    성분명한글 TEXT, IsDeleted INTEGER, 등록일 TEXT, 수정일 TEXT, ModifiedBy TEXT);
CREATE TABLE 터울약품분류 (약품분류ID INTEGER NOT NULL PRIMARY KEY, 약품분류 TEXT, EnglishText TEXT, IsDeleted INTEGER, 등록일 TEXT, 수정일 TEXT, ModifiedBy TEXT);
CREATE TABLE 터울약효설명 (약효설명ID INTEGER NOT NULL PRIMARY KEY, 터울버전 TEXT, EnglishText TEXT, IsDeleted INTEGER, 등록일 TEXT, 수정일 TEXT, ModifiedBy TEXT);
CREATE TABLE 터울복약안내A4 (복약안내A4ID INTEGER NOT NULL PRIMARY KEY, 터울버전 TEXT, EnglishText TEXT, 분류 INTEGER, 픽토그램Code TEXT,
    IsDeleted INTEGER, 등록일 TEXT, 수정일 TEXT, ModifiedBy TEXT);
CREATE TABLE 터울주성분A4복약안내매핑 (심평원성분코드 TEXT NOT NULL, 복약안내A4ID INTEGER NOT NULL, 등록일 TEXT, PRIMARY KEY (심평원성분코드, 복약안내A4ID));
CREATE TABLE 터울복약안내A5 (복약안내A5ID INTEGER NOT NULL PRIMARY KEY, 터울버전 TEXT, EnglishText TEXT, 분류 INTEGER,
    IsDeleted INTEGER, 등록일 TEXT, 수정일 TEXT, ModifiedBy TEXT);
CREATE TABLE 터울주성분A5복약안내매핑 (심평원성분코드 TEXT NOT NULL, 복약안내A5ID INTEGER NOT NULL, 등록일 TEXT, PRIMARY KEY (심평원성분코드, 복약안내A5ID));
CREATE TABLE 터울픽토그램 (Code TEXT NOT NULL PRIMARY KEY, ContentsUrl TEXT, Title TEXT NOT NULL, EnglishText TEXT, 중요도 INTEGER,
    IsDeleted INTEGER, 등록일 TEXT, 수정일 TEXT, ModifiedBy TEXT, OrderSeq INTEGER NOT NULL DEFAULT 0);
CREATE TABLE 터울주성분픽토그램매핑 (심평원성분코드 TEXT NOT NULL, 픽토그램Code TEXT NOT NULL, PRIMARY KEY (심평원성분코드, 픽토그램Code));
CREATE TABLE 음식물상호작용대체 (주의사항 TEXT NOT NULL PRIMARY KEY, 주의사항2 TEXT, 노출우선순위 INTEGER, wasNULL TEXT);
CREATE TABLE 터울복약안내A4_다국어 (복약안내A4ID INTEGER NOT NULL, 언어 TEXT NOT NULL, 복약안내문 TEXT, 분류 INTEGER, 중요도 REAL,
    ModifiedBy TEXT, IsDeleted BOOLEAN, 등록일 TEXT, 수정일 TEXT, PRIMARY KEY (복약안내A4ID, 언어));
CREATE TABLE 터울복약안내A5_다국어 (복약안내A5ID INTEGER NOT NULL, 언어 TEXT NOT NULL, 복약안내문 TEXT, 분류 INTEGER, 중요도 REAL,
    ModifiedBy TEXT, IsDeleted BOOLEAN, 등록일 TEXT, 수정일 TEXT, PRIMARY KEY (복약안내A5ID, 언어));
CREATE TABLE 터울약품분류_다국어 (약품분류ID INTEGER NOT NULL, 언어 TEXT NOT NULL, 약품분류 TEXT, ModifiedBy TEXT, IsDeleted BOOLEAN,
    등록일 TEXT, 수정일 TEXT, PRIMARY KEY (약품분류ID, 언어));
CREATE TABLE 터울약효설명_다국어 (약효설명ID INTEGER NOT NULL, 언어 TEXT NOT NULL, 약효설명 TEXT, ModifiedBy TEXT, IsDeleted BOOLEAN,
    등록일 TEXT, 수정일 TEXT, PRIMARY KEY (약효설명ID, 언어));

INSERT INTO ProductInfos (ProductCode, ItemStandardCode, EdiCode, Name, NameEng, ManufacturerId, Type, MasterIngredientCode, IngredientCode,
    IngredientCodeWithoutStrength, DosageForm, DosageFormName, DosageType, AtcCode, Standard, Unit, UnitEn, CoverType, DepletedNutrients,
    CreationDateTime, ModificationDate, ModifiedBy, DataSource, IsUpdated, 약품장축길이, 약품단축길이, 표시앞, 표시뒤, 색상앞, 색상뒤,
    식별표시코드앞, 식별표시코드뒤, Resize, RemoveBg, Crop, Confirm, Base64, BackResize, BackRemoveBg, BackCrop, BackConfirm, BackBase64) VALUES
 ('199303108', '8806453006501', '645300650', '타이레놀정500밀리그람(아세트아미노펜)', 'Tylenol Tab. 500mg', 1, '일반', '110701ATB', '110701ATB', '1107', 'TB', '필름코팅정', '경구', 'N02BE01', '500mg', '정', 'tab', '급여', NULL,
  '2024-01-02 00:00:00', '2025-03-01 00:00:00', 'standin', 0, 0, '17.5', '7.1', 'TYLENOL', '500', '하양', '하양', NULL, NULL, 0, 0, 0, 1, 1, 0, 0, 0, 0, 0),
 ('199000373', '8806718000602', '671800060', '노바스크정5밀리그램(암로디핀베실산염)', 'Norvasc Tab. 5mg', 2, '전문', '111501ATB', '111501ATB', '1115', 'TB', '정제', '경구', 'C08CA01', '5mg', '정', 'tab', '급여', 'Coenzyme Q10',
  '2024-01-02 00:00:00', '2025-03-01 00:00:00', 'standin', 0, 0, '8.0', '8.0', 'NV', '5', '하양', '하양', NULL, NULL, 0, 0, 0, 1, 1, 0, 0, 0, 0, 0),
 ('199901529', '8806718035406', '671803540', '리피토정10밀리그램(아토르바스타틴칼슘삼수화물)', 'Lipitor Tab. 10mg', 2, '전문', '130701ATB', '130701ATB', '1307', 'TB', '필름코팅정', '경구', 'C10AA05', '10mg', '정', 'tab', '급여', 'Coenzyme Q10',
  '2024-01-02 00:00:00', '2025-03-01 00:00:00', 'standin', 0, 0, '9.6', '5.1', 'PD 155', '10', '하양', '하양', NULL, NULL, 0, 0, 0, 1, 1, 0, 0, 0, 0, 0),
 ('198900215', '8806421025704', '642102570', '무코스타정100밀리그램(레바미피드)', 'Mucosta Tab. 100mg', 3, '전문', '224901ATB', '224901ATB', '2249', 'TB', '필름코팅정', '경구', 'A02BX14', '100mg', '정', 'tab', '급여', NULL,
  '2024-01-02 00:00:00', '2025-03-01 00:00:00', 'standin', 0, 0, '8.6', '8.6', 'OG 23', NULL, '하양', '하양', NULL, NULL, 0, 0, 0, 1, 1, 0, 0, 0, 0, 0),
 ('200200857', '8806531002604', '653100260', '아목시실린캡슐500밀리그램(아목시실린수화물)', 'Amoxicillin Cap. 500mg', 4, '전문', '101301ACH', '101301ACH', '1013', 'CH', '경질캡슐', '경구', 'J01CA04', '500mg', '캡슐', 'cap', '급여', 'Vitamin K',
  '2024-01-02 00:00:00', '2025-03-01 00:00:00', 'standin', 0, 0, '21.4', '7.6', 'AMX', '500', '노랑', '빨강', NULL, NULL, 0, 0, 0, 1, 1, 0, 0, 0, 0, 0);

INSERT INTO ProductCodeEdiMappings (ProductCode, EdiCode, CreationDateTime, ModifiedBy, DataSource) VALUES
 ('199303108', '645300650', '2024-01-02 00:00:00', 'standin', 0),
 ('199000373', '671800060', '2024-01-02 00:00:00', 'standin', 0),
 ('199901529', '671803540', '2024-01-02 00:00:00', 'standin', 0),
 ('198900215', '642102570', '2024-01-02 00:00:00', 'standin', 0),
 ('200200857', '653100260', '2024-01-02 00:00:00', 'standin', 0);

INSERT INTO ProductCodeDikMappings (ProductCode, DikCode, CreationDateTime, ModifiedBy, DataSource) VALUES
 ('199303108', 'D000110701', '2024-01-02 00:00:00', 'standin', 0),
 ('199000373', 'D000111501', '2024-01-02 00:00:00', 'standin', 0);

INSERT INTO 터울약품분류 (약품분류ID, 약품분류, EnglishText, IsDeleted, 등록일, 수정일, ModifiedBy) VALUES
 (114, '해열.진통.소염제', 'Antipyretics, analgesics, anti-inflammatory agents', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin'),
 (214, '혈압강하제', 'Antihypertensives', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin'),
 (218, '동맥경화용제', 'Antiarteriosclerotics', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin'),
 (232, '소화성궤양용제', 'Peptic ulcer agents', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin'),
 (618, '주로 그람양성, 음성균에 작용하는 것', 'Antibiotics acting on gram-positive and gram-negative bacteria', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin');

INSERT INTO 터울약효설명 (약효설명ID, 터울버전, EnglishText, IsDeleted, 등록일, 수정일, ModifiedBy) VALUES
 (1, '열을 내리고 통증을 줄여주는 약입니다.', 'Relieves fever and pain.', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin'),
 (2, '혈관을 넓혀 혈압을 낮추는 약입니다.', 'Lowers blood pressure by widening blood vessels.', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin'),
 (3, '혈중 콜레스테롤을 낮추는 약입니다.', 'Lowers blood cholesterol.', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin'),
 (4, '위 점막을 보호하고 위염을 개선하는 약입니다.', 'Protects the stomach lining and improves gastritis.', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin'),
 (5, '세균 감염을 치료하는 항생제입니다.', 'An antibiotic that treats bacterial infections.', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin');

INSERT INTO 터울주성분 (심평원성분코드, 성분명, 약품분류ID, 약효설명ID, 고갈영양소영문, 성분명한글, IsDeleted, 등록일, 수정일, ModifiedBy) VALUES
 ('110701ATB', 'acetaminophen', 114, 1, NULL, '아세트아미노펜', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin'),
 ('111501ATB', 'amlodipine besylate', 214, 2, 'Coenzyme Q10', '암로디핀베실산염', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin'),
 ('130701ATB', 'atorvastatin calcium trihydrate', 218, 3, 'Coenzyme Q10', '아토르바스타틴칼슘삼수화물', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin'),
 ('224901ATB', 'rebamipide', 232, 4, NULL, '레바미피드', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin'),
 ('101301ACH', 'amoxicillin hydrate', 618, 5, 'Vitamin K', '아목시실린수화물', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin');

INSERT INTO 터울픽토그램 (Code, ContentsUrl, Title, EnglishText, 중요도, IsDeleted, 등록일, 수정일, ModifiedBy, OrderSeq) VALUES
 ('PG01', NULL, '식후 복용', 'Take after meals', 1, 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin', 1),
 ('PG02', NULL, '음주 금지', 'Avoid alcohol', 2, 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin', 2),
 ('PG03', NULL, '자몽주스 주의', 'Avoid grapefruit juice', 2, 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin', 3),
 ('PG04', NULL, '충분한 물과 함께', 'Take with plenty of water', 3, 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin', 4);

INSERT INTO 터울주성분픽토그램매핑 (심평원성분코드, 픽토그램Code) VALUES
 ('110701ATB', 'PG02'), ('111501ATB', 'PG03'), ('130701ATB', 'PG03'), ('224901ATB', 'PG01'), ('101301ACH', 'PG04');

INSERT INTO 터울복약안내A4 (복약안내A4ID, 터울버전, EnglishText, 분류, 픽토그램Code, IsDeleted, 등록일, 수정일, ModifiedBy) VALUES
 (1001, '하루 최대 4,000mg을 넘지 않도록 복용하세요.', 'Do not take more than 4,000 mg a day.', 1, NULL, 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin'),
 (1002, '복용 중 술을 마시면 간이 손상될 수 있습니다.', 'Drinking alcohol while taking this medicine may damage the liver.', 2, 'PG02', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin'),
 (1003, '어지러움이나 발목 부종이 나타날 수 있습니다.', 'Dizziness or ankle swelling may occur.', 3, NULL, 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin'),
 (1004, '자몽주스는 약의 효과를 강하게 할 수 있으니 피하세요.', 'Avoid grapefruit juice, which may strengthen the effect.', 2, 'PG03', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin'),
 (1005, '원인 모를 근육통이나 무력감이 있으면 알려주세요.', 'Report unexplained muscle pain or weakness.', 3, NULL, 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin'),
 (1006, '증상이 좋아져도 처방받은 기간 동안 모두 복용하세요.', 'Finish the full course even if you feel better.', 1, NULL, 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin'),
 (1007, '페니실린계 약물에 알레르기가 있으면 알려주세요.', 'Tell your pharmacist if you are allergic to penicillins.', 0, NULL, 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin');

INSERT INTO 터울주성분A4복약안내매핑 (심평원성분코드, 복약안내A4ID, 등록일) VALUES
 ('110701ATB', 1001, '2024-01-02 00:00:00'), ('110701ATB', 1002, '2024-01-02 00:00:00'),
 ('111501ATB', 1003, '2024-01-02 00:00:00'), ('111501ATB', 1004, '2024-01-02 00:00:00'),
 ('130701ATB', 1004, '2024-01-02 00:00:00'), ('130701ATB', 1005, '2024-01-02 00:00:00'),
 ('101301ACH', 1006, '2024-01-02 00:00:00'), ('101301ACH', 1007, '2024-01-02 00:00:00');

INSERT INTO 터울복약안내A5 (복약안내A5ID, 터울버전, EnglishText, 분류, IsDeleted, 등록일, 수정일, ModifiedBy) VALUES
 (2001, '음주를 피하세요.', 'Avoid alcohol.', 2, 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin'),
 (2002, '자몽주스를 피하세요.', 'Avoid grapefruit juice.', 2, 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin'),
 (2003, '식후에 복용하세요.', 'Take after meals.', 1, 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin'),
 (2004, '처방 기간을 지켜 복용하세요.', 'Finish the prescribed course.', 1, 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00', 'standin');

INSERT INTO 터울주성분A5복약안내매핑 (심평원성분코드, 복약안내A5ID, 등록일) VALUES
 ('110701ATB', 2001, '2024-01-02 00:00:00'), ('111501ATB', 2002, '2024-01-02 00:00:00'), ('130701ATB', 2002, '2024-01-02 00:00:00'),
 ('224901ATB', 2003, '2024-01-02 00:00:00'), ('101301ACH', 2004, '2024-01-02 00:00:00');

INSERT INTO 음식물상호작용대체 (주의사항, 주의사항2, 노출우선순위, wasNULL) VALUES
 ('Grapefruit', '자몽주스', 1, NULL), ('Alcohol', '술', 2, NULL);

INSERT INTO 터울복약안내A4_다국어 (복약안내A4ID, 언어, 복약안내문, 분류, 중요도, ModifiedBy, IsDeleted, 등록일, 수정일) VALUES
 (1001, 'en', 'Do not take more than 4,000 mg a day.', 1, 1.0, 'standin', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00'),
 (1002, 'en', 'Drinking alcohol while taking this medicine may damage the liver.', 2, 2.0, 'standin', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00');
INSERT INTO 터울복약안내A5_다국어 (복약안내A5ID, 언어, 복약안내문, 분류, 중요도, ModifiedBy, IsDeleted, 등록일, 수정일) VALUES
 (2001, 'en', 'Avoid alcohol.', 2, 2.0, 'standin', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00');
INSERT INTO 터울약품분류_다국어 (약품분류ID, 언어, 약품분류, ModifiedBy, IsDeleted, 등록일, 수정일) VALUES
 (114, 'en', 'Antipyretics and analgesics', 'standin', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00');
INSERT INTO 터울약효설명_다국어 (약효설명ID, 언어, 약효설명, ModifiedBy, IsDeleted, 등록일, 수정일) VALUES
 (1, 'en', 'Relieves fever and pain.', 'standin', 0, '2024-01-02 00:00:00', '2024-01-02 00:00:00');

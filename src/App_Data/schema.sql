-- OBLENIX admission portal: tables, views, stored procedures and reference rows (T-SQL, batches split by GO).

CREATE TABLE country (
    Countrycode int PRIMARY KEY,
    countryname varchar(100),
    status int DEFAULT 1
)
GO
CREATE TABLE STBL_STATE (
    STID int PRIMARY KEY,
    STATENAME varchar(100),
    Countrycode int,
    SAP_STATE varchar(10),
    STATUS int DEFAULT 1,
    UNAME varchar(50),
    TRDATE datetime
)
GO
CREATE TABLE STBL_CITY (
    city_id int PRIMARY KEY,
    cityname varchar(100),
    STID int,
    status int DEFAULT 1
)
GO
CREATE TABLE STBL_COURSE (
    C_ID int PRIMARY KEY,
    C_NAME varchar(200),
    COURSETYPE varchar(10),
    SessionYear varchar(50),
    STATUS int DEFAULT 1,
    DISPLAYORDER int
)
GO
CREATE TABLE STBL_COURSESTREAM (
    CS_ID int PRIMARY KEY,
    C_ID int,
    CS_NAME varchar(200),
    CS_CODE varchar(20),
    School varchar(200),
    SessionYear varchar(50),
    STATUS int DEFAULT 1
)
GO
CREATE TABLE STBL_COURSESUBSTREAM (
    CSUBS_ID int IDENTITY(1,1) PRIMARY KEY,
    CS_ID int,
    CSUBS_NAME varchar(200),
    status int DEFAULT 1
)
GO
CREATE TABLE STBL_COURSEMINOR (
    CM_ID int IDENTITY(1,1) PRIMARY KEY,
    CS_ID int,
    CM_NAME varchar(200),
    status int DEFAULT 1
)
GO
CREATE TABLE STBL_ENQUIRYSOURCE (
    enqsrcid int PRIMARY KEY,
    enquirysource varchar(100),
    status int DEFAULT 1
)
GO
CREATE TABLE stbl_coaching_2019 (
    id int IDENTITY(1,1) PRIMARY KEY,
    name varchar(200),
    status int DEFAULT 1
)
GO
CREATE TABLE STBL_EXAMCITY_2019 (
    id int IDENTITY(1,1) PRIMARY KEY,
    examcityname varchar(100)
)
GO
CREATE TABLE STBL_APPLICATIONFORMSERIES (
    courseid int PRIMARY KEY,
    appnumber int
)
GO
CREATE TABLE tb_application_fee_master (
    currency varchar(10) PRIMARY KEY,
    amount int,
    AmountCurrencyWise decimal(10,2),
    CurrencyUpdateDate datetime
)
GO
CREATE TABLE student_online (
    studid int PRIMARY KEY,
    appno int,
    password varchar(200),
    fname varchar(100), mname varchar(100), lname varchar(100),
    dob datetime, gender varchar(20),
    email varchar(150), mobile varchar(20),
    level varchar(10), courseid varchar(10), program1 varchar(10), program2 varchar(10), program3 varchar(10),
    Applying_year varchar(10), Nationality varchar(20),
    ccountry varchar(10), cstate varchar(10), Ccity varchar(10), address_current2 varchar(200), nricity varchar(200),
    nrischoolcity varchar(200), schoolname varchar(200), schoolcountry varchar(20), otherschoolcountry varchar(100),
    enquirysourse varchar(100), coaching varchar(200), othercoaching varchar(200),
    appcat varchar(50), examcat varchar(50), score varchar(20), applicationmade varchar(50),
    ip varchar(50), fillstatus varchar(20), appstatus varchar(50), UpdatedStatus int DEFAULT 0, status int DEFAULT 0,
    facebookuser int, crminsertflag varchar(10), crmleadguid varchar(100), isopportunitycreated int, adminlock int, contactflag int,
    utm_source varchar(100), utm_medium varchar(100), utm_campaign varchar(100), bookseller_code varchar(100), marketing_code varchar(100),
    Datasource varchar(100), Lead_Subsource1 varchar(200),
    term varchar(200), device varchar(100), creative varchar(200), loc_physical_ms varchar(100), adgroup varchar(200),
    placement varchar(200), target varchar(200), gclid varchar(200),
    SalesForceID varchar(50), SF_Status1 varchar(max), SF_Status2 varchar(max), SF_Status3 varchar(max), SF_Status4 varchar(max), SF_Flag int DEFAULT 0,
    mobileverify int DEFAULT 0, emailverify int DEFAULT 0, checkcode varchar(10),
    tenpassyear varchar(10), tenmarks varchar(20), twelveappear varchar(10), twelvepassyear varchar(30), twelvemarks varchar(20),
    twelvecollege varchar(200), twelveotherstram varchar(20), grdstram varchar(50), grdappear varchar(10), grdpassyear varchar(30),
    grdmarks varchar(20), Pcountry varchar(20),
    category varchar(10), domicle varchar(10), address_permanent1 varchar(300), address_permanent2 varchar(300),
    address_permanent3 varchar(300), address_permanent4 varchar(300), address_permanent5 varchar(300), address_permanent6 varchar(300),
    Ppincode varchar(10), uploadimg varchar(200), examcity varchar(100), examcity2 varchar(100),
    amount varchar(20), feepayment varchar(5) DEFAULT '0', paymentdate datetime, orderInfo varchar(50), transactionNo varchar(100),
    vpcmessage varchar(200), merchTxnRef varchar(50), Payment_mode varchar(50), paymentsubmode varchar(50),
    trdate datetime, addeddate datetime
)
GO
CREATE TABLE tb_student_application_support (
    student_id int PRIMARY KEY,
    complete_stage int,
    tenthmarktype varchar(20)
)
GO
CREATE TABLE tb_student_application_Payment_List (
    id int IDENTITY(1,1) PRIMARY KEY,
    feepayment varchar(5), paymentdate datetime, amount varchar(20), orderInfo varchar(50),
    transactionNo varchar(100), vpcmessage varchar(200), Payment_mode varchar(50), response varchar(max)
)
GO
CREATE TABLE tb_1001_sms_otp (
    id int IDENTITY(1,1) PRIMARY KEY,
    otp_message varchar(500), otp varchar(10), name varchar(100), email varchar(150), mobile varchar(20),
    response_message varchar(max), visible int, created_on datetime
)
GO
CREATE TABLE tb_1002_error_log (
    id int IDENTITY(1,1) PRIMARY KEY,
    error_msg varchar(max), error_action varchar(100), error_type varchar(100), created_on datetime, student_id int
)
GO
CREATE TABLE tb_1003_sms_email_logs (
    id int IDENTITY(1,1) PRIMARY KEY,
    is_sms int, is_email int, send_status varchar(max), student_id varchar(20), student_mobile varchar(20), send_type varchar(50)
)
GO
CREATE TABLE tb_backoffice_users (
    trid int IDENTITY(1,1) PRIMARY KEY,
    userid varchar(20), userpassword varchar(20), name varchar(100), email varchar(150)
)
GO
CREATE VIEW tb_5021_student_online AS SELECT * FROM student_online
GO
CREATE VIEW tb_1000_student_payment AS SELECT * FROM student_online
GO
CREATE VIEW tb_5010_STBL_COURSE AS SELECT * FROM STBL_COURSE
GO
CREATE VIEW tb_5019_STBL_STATE AS SELECT * FROM STBL_STATE
GO
CREATE VIEW tb_5022_country AS SELECT * FROM country
GO
CREATE PROCEDURE sp_login_check_app
    @email varchar(150),
    @password varchar(200),
    @result int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    SET @result = (SELECT CASE WHEN EXISTS (SELECT 1 FROM student_online WHERE email = @email AND password = @password) THEN 1 ELSE 0 END);
    SELECT TOP 1 fname, studid, fillstatus, appno FROM student_online WHERE email = @email AND password = @password;
END
GO
CREATE PROCEDURE sp_LoginCheck
    @UserId varchar(20),
    @UserPassword varchar(20),
    @result int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    SET @result = (SELECT CASE WHEN EXISTS (SELECT 1 FROM tb_backoffice_users WHERE userid = @UserId AND userpassword = @UserPassword) THEN 1 ELSE 0 END);
    SELECT trid, name, email FROM tb_backoffice_users WHERE userid = @UserId AND userpassword = @UserPassword;
END
GO

INSERT INTO country (Countrycode, countryname, status) VALUES
    (111, 'India', 1), (101, 'Nepal', 1), (229, 'United Arab Emirates', 1), (230, 'United Kingdom', 1), (231, 'United States', 1)
GO
INSERT INTO STBL_STATE (STID, STATENAME, Countrycode, SAP_STATE, STATUS, UNAME, TRDATE) VALUES
    (1, 'Uttarakhand', 111, 'UK', 1, 'admin', '2021-01-15 10:00:00'),
    (2, 'Delhi', 111, 'DL', 1, 'admin', '2021-01-15 10:00:00'),
    (3, 'Maharashtra', 111, 'MH', 1, 'admin', '2021-02-20 11:30:00'),
    (4, 'California', 231, 'CA', 1, 'admin', '2021-03-05 09:15:00')
GO
INSERT INTO STBL_CITY (city_id, cityname, STID, status) VALUES
    (1, 'Dehradun', 1, 1), (2, 'Haridwar', 1, 1), (3, 'New Delhi', 2, 1), (4, 'Mumbai', 3, 1), (5, 'Pune', 3, 1)
GO
INSERT INTO STBL_COURSE (C_ID, C_NAME, COURSETYPE, SessionYear, STATUS, DISPLAYORDER) VALUES
    (1, 'B.Tech', 'UG', '2021,2022', 1, 1),
    (2, 'BBA', 'UG', '2021,2022', 1, 2),
    (3, 'M.Tech', 'PG', '2021,2022', 1, 3),
    (4, 'MBA', 'PG', '2022', 1, 4)
GO
INSERT INTO STBL_COURSESTREAM (CS_ID, C_ID, CS_NAME, CS_CODE, School, SessionYear, STATUS) VALUES
    (101, 1, 'B.Tech Computer Science Engineering', 'BTCSE', 'School of Computer Science', '2021,2022', 1),
    (102, 1, 'B.Tech Mechanical Engineering', 'BTME', 'School of Engineering', '2021,2022', 1),
    (201, 2, 'BBA General', 'BBAG', 'School of Business', '2021,2022', 1),
    (301, 3, 'M.Tech Data Science', 'MTDS', 'School of Computer Science', '2021,2022', 1),
    (401, 4, 'MBA Marketing', 'MBAM', 'School of Business', '2022', 1)
GO
INSERT INTO STBL_COURSESUBSTREAM (CS_ID, CSUBS_NAME, status) VALUES
    (101, 'Artificial Intelligence', 1), (101, 'Cloud Computing', 1), (102, 'Automotive Design', 1)
GO
INSERT INTO STBL_COURSEMINOR (CS_ID, CM_NAME, status) VALUES
    (101, 'Economics', 1), (102, 'Industrial Design', 1)
GO
INSERT INTO STBL_ENQUIRYSOURCE (enqsrcid, enquirysource, status) VALUES
    (1, 'Newspaper', 1), (2, 'Coaching Centre', 1), (3, 'Internet', 1), (4, 'Friends', 1)
GO
INSERT INTO stbl_coaching_2019 (name, status) VALUES
    ('Aakash Institute', 1), ('FIITJEE', 1), ('Others', 1)
GO
INSERT INTO STBL_EXAMCITY_2019 (examcityname) VALUES
    ('Dehradun'), ('Delhi'), ('Mumbai')
GO
INSERT INTO STBL_APPLICATIONFORMSERIES (courseid, appnumber) VALUES
    (1, 221100001), (2, 221200000), (3, 221300000), (4, 221400000)
GO
INSERT INTO tb_application_fee_master (currency, amount, AmountCurrencyWise, CurrencyUpdateDate) VALUES
    ('inr', 1500, 1500, '2021-01-01 00:00:00'),
    ('usd', 100, 100, '2021-01-01 00:00:00')
GO
INSERT INTO tb_backoffice_users (userid, userpassword, name, email) VALUES
    ('admin', 'Admin@123', 'Office Admin', 'admin@university.example')
GO
INSERT INTO student_online (studid, appno, password, fname, lname, dob, gender, email, mobile, level, courseid, program1,
    Applying_year, Nationality, ccountry, cstate, Ccity, schoolcountry, enquirysourse, fillstatus, appstatus, status, SalesForceID, addeddate, trdate)
VALUES (1, 221100001, 'e/hq1KoCo1Al6ygfJHruWg==', 'Asha', 'Rawat', '2003-05-14', 'Female', 'asha.rawat@mail.example', '9876543210', 'UG', '1', '101',
    '2022', 'indian', '111', '1', '1', '111', 'Internet', 'Incomplete', 'In Process', 1, '', '2021-06-01 10:00:00', '2021-06-01 10:00:00')
GO
INSERT INTO tb_student_application_support (student_id, complete_stage) VALUES (1, 1)
GO

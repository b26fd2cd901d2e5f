-- Tables named in ZALRAZO's SQL. MySQL.

-- Warehouses of each tenant (RoleManage database). DbHelper.GetWhs/GetWhDbDto read one row per
-- warehouse: WH_ID, and the warehouse database it builds a DbDto from (DB_TYPE: mysql or oracle;
-- empty falls back to the platform ConnectionStrings:DbType).
CREATE TABLE IF NOT EXISTS `WH_CONFIG` (
    `TTID`              VARCHAR(64)   NOT NULL,
    `WH_ID`             VARCHAR(64)   NOT NULL,
    `DB_TYPE`           VARCHAR(16)   NOT NULL DEFAULT 'mysql',
    `CONNECTION_STRING` VARCHAR(1000) NOT NULL,
    PRIMARY KEY (`TTID`, `WH_ID`)
);

-- Last read time per tenant, interface and (optional) SYSID (configuration database).
-- OutboundHelper.SetLastReadDataTime only updates, so a row must exist before the first run.
CREATE TABLE IF NOT EXISTS `ZALRAZO_LAST_READ_TIME` (
    `TTID`           VARCHAR(64)  NOT NULL,
    `INTERFAC_ID`    VARCHAR(128) NOT NULL,
    `SYSID`          VARCHAR(64)  NOT NULL DEFAULT '',
    `LAST_READ_TIME` DATETIME     NULL,
    PRIMARY KEY (`TTID`, `INTERFAC_ID`, `SYSID`)
);

-- Log rows of nlog.config's Database target (ConnectionStrings:Log).
CREATE TABLE IF NOT EXISTS `ZALRAZO_LOG` (
    `ID`             BIGINT        NOT NULL AUTO_INCREMENT,
    `LOG_TIME`       DATETIME      NOT NULL,
    `LOG_LEVEL`      VARCHAR(16)   NOT NULL,
    `LOGGER`         VARCHAR(256)  NOT NULL,
    `TRANSACTION_ID` VARCHAR(64)   NULL,
    `USER_ID`        VARCHAR(64)   NULL,
    `TTID`           VARCHAR(64)   NULL,
    `MESSAGE`        TEXT          NULL,
    `EXCEPTION`      TEXT          NULL,
    PRIMARY KEY (`ID`)
);

-- Queried by Test/Test (TestDb setting).
CREATE DATABASE IF NOT EXISTS `srm`;
CREATE TABLE IF NOT EXISTS `srm`.`srm_wms_delivery_bill` (
    `ID` BIGINT NOT NULL AUTO_INCREMENT,
    PRIMARY KEY (`ID`)
);

-- Outbound HTTP of tenant ZT03 (Config/ZT03/Outbound). Two warehouse databases, named in
-- WH_CONFIG, hold the orders that ZT03_ORDER sends; SEND_FLAG N = to send, Y = sent, E = rejected
-- (SEND_MSG holds the reply's msg).
CREATE DATABASE IF NOT EXISTS `zt03_wh1`;
CREATE DATABASE IF NOT EXISTS `zt03_wh2`;
CREATE TABLE IF NOT EXISTS `zt03_wh1`.`ZT03_ORDER` (
    `ORDER_NO`  VARCHAR(32)  NOT NULL,
    `CUSTOMER`  VARCHAR(64)  NULL,
    `SEND_FLAG` CHAR(1)      NOT NULL DEFAULT 'N',
    `SEND_MSG`  VARCHAR(500) NULL,
    PRIMARY KEY (`ORDER_NO`)
);
CREATE TABLE IF NOT EXISTS `zt03_wh1`.`ZT03_ORDER_LINE` (
    `ORDER_NO` VARCHAR(32)   NOT NULL,
    `LINE_NO`  INT           NOT NULL,
    `SKU`      VARCHAR(64)   NOT NULL,
    `QTY`      DECIMAL(18,3) NOT NULL,
    PRIMARY KEY (`ORDER_NO`, `LINE_NO`)
);
CREATE TABLE IF NOT EXISTS `zt03_wh2`.`ZT03_ORDER` LIKE `zt03_wh1`.`ZT03_ORDER`;
CREATE TABLE IF NOT EXISTS `zt03_wh2`.`ZT03_ORDER_LINE` LIKE `zt03_wh1`.`ZT03_ORDER_LINE`;
-- Rows of the middle database that ZT03_MIDDLE sends.
CREATE TABLE IF NOT EXISTS `zt03_wh2`.`ZT03_MIDDLE` (
    `ID`        VARCHAR(32)  NOT NULL,
    `CONTENT`   VARCHAR(200) NULL,
    `SEND_FLAG` CHAR(1)      NOT NULL DEFAULT 'N',
    `SEND_MSG`  VARCHAR(500) NULL,
    PRIMARY KEY (`ID`)
);
-- Rows of the TMS database (ConnectionStrings:TMS) that ZT03_TMS, ZT03_SCM, ZT03_SAP and
-- ZT03_SFQIAO send, each interface the rows of its STEP (TMS, SCM, SAP, SFQIAO).
CREATE TABLE IF NOT EXISTS `ZT03_SEND` (
    `ID`        VARCHAR(32)  NOT NULL,
    `STEP`      VARCHAR(16)  NOT NULL,
    `CONTENT`   VARCHAR(200) NULL,
    `SEND_FLAG` CHAR(1)      NOT NULL DEFAULT 'N',
    `SEND_MSG`  VARCHAR(500) NULL,
    PRIMARY KEY (`ID`)
);
INSERT IGNORE INTO `WH_CONFIG` (`TTID`, `WH_ID`, `DB_TYPE`, `CONNECTION_STRING`) VALUES
    ('ZT03', 'WH1', 'mysql', 'server=127.0.0.1;port=3306;database=zt03_wh1;user=zalrazo;password=zalrazo;SslMode=None;AllowPublicKeyRetrieval=true'),
    ('ZT03', 'WH2', 'mysql', 'server=127.0.0.1;port=3306;database=zt03_wh2;user=zalrazo;password=zalrazo;SslMode=None;AllowPublicKeyRetrieval=true');
INSERT IGNORE INTO `ZALRAZO_LAST_READ_TIME` (`TTID`, `INTERFAC_ID`) VALUES ('ZT03', 'ZT03_ORDER');

-- Outbound DB job of tenant ZT04 (Config/ZT04/Outbound): DbOrder copies zt04_src.ZT04_ORDER to
-- zt04_tgt.ZT04_ORDER (the target refuses QTY <= 0), DbNote copies ZT04_NOTE to ZT04_NOTE_COPY
-- within zt04_src, DbWhOrder copies each warehouse's ZT04_WH_OUT to ZT04_WH_IN of the warehouse
-- named in the row's WH_ID (warehouses WH1, WH2 in WH_CONFIG). FLAG: N new, Y copied, E refused.
CREATE DATABASE IF NOT EXISTS `zt04_src`;
CREATE DATABASE IF NOT EXISTS `zt04_tgt`;
CREATE DATABASE IF NOT EXISTS `zt04_wh1`;
CREATE DATABASE IF NOT EXISTS `zt04_wh2`;
CREATE TABLE IF NOT EXISTS `zt04_src`.`ZT04_ORDER` (
    `ORDER_NO` VARCHAR(32)   NOT NULL,
    `QTY`      INT           NOT NULL,
    `REMARK`   VARCHAR(100)  NULL,
    `FLAG`     CHAR(1)       NOT NULL DEFAULT 'N',
    `FLAG_MSG` VARCHAR(2000) NULL,
    PRIMARY KEY (`ORDER_NO`)
);
CREATE TABLE IF NOT EXISTS `zt04_tgt`.`ZT04_ORDER` (
    `ORDER_NO` VARCHAR(32)  NOT NULL,
    `QTY`      INT          NOT NULL CHECK (`QTY` > 0),
    `REMARK`   VARCHAR(100) NULL,
    PRIMARY KEY (`ORDER_NO`)
);
CREATE TABLE IF NOT EXISTS `zt04_src`.`ZT04_NOTE` (
    `NOTE_ID` VARCHAR(32)  NOT NULL,
    `TEXT`    VARCHAR(100) NULL,
    `FLAG`    CHAR(1)      NOT NULL DEFAULT 'N',
    PRIMARY KEY (`NOTE_ID`)
);
CREATE TABLE IF NOT EXISTS `zt04_src`.`ZT04_NOTE_COPY` (
    `NOTE_ID` VARCHAR(32)  NOT NULL,
    `TEXT`    VARCHAR(100) NULL,
    PRIMARY KEY (`NOTE_ID`)
);
CREATE TABLE IF NOT EXISTS `zt04_wh1`.`ZT04_WH_OUT` (
    `ID`    VARCHAR(32) NOT NULL,
    `WH_ID` VARCHAR(64) NOT NULL,
    `QTY`   INT         NOT NULL,
    `FLAG`  CHAR(1)     NOT NULL DEFAULT 'N',
    PRIMARY KEY (`ID`)
);
CREATE TABLE IF NOT EXISTS `zt04_wh1`.`ZT04_WH_IN` (
    `ID`    VARCHAR(32) NOT NULL,
    `WH_ID` VARCHAR(64) NOT NULL,
    `QTY`   INT         NOT NULL,
    PRIMARY KEY (`ID`)
);
CREATE TABLE IF NOT EXISTS `zt04_wh2`.`ZT04_WH_OUT` LIKE `zt04_wh1`.`ZT04_WH_OUT`;
CREATE TABLE IF NOT EXISTS `zt04_wh2`.`ZT04_WH_IN` LIKE `zt04_wh1`.`ZT04_WH_IN`;
INSERT IGNORE INTO `WH_CONFIG` (`TTID`, `WH_ID`, `DB_TYPE`, `CONNECTION_STRING`) VALUES
    ('ZT04', 'WH1', 'mysql', 'server=127.0.0.1;port=3306;database=zt04_wh1;user=zalrazo;password=zalrazo;SslMode=None;AllowPublicKeyRetrieval=true'),
    ('ZT04', 'WH2', 'mysql', 'server=127.0.0.1;port=3306;database=zt04_wh2;user=zalrazo;password=zalrazo;SslMode=None;AllowPublicKeyRetrieval=true');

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

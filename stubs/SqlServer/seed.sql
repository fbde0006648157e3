-- Stand-in for SQL Server: the seed script it runs at start. It makes the login for SQL Server
-- Authentication and the store's database with the tables and types that the migrations use.
CREATE LOGIN sa WITH PASSWORD = 'Store#2026'
GO
CREATE DATABASE STORE
GO
USE STORE
GO
CREATE TYPE T_DOC_ID FROM bigint NOT NULL
CREATE TYPE T_FLG FROM varchar(1) NOT NULL
GO
CREATE TABLE IM_CATEG_COD (CATEG_COD varchar(10) NOT NULL, DESCR varchar(30) NULL)
INSERT INTO IM_CATEG_COD (CATEG_COD, DESCR) VALUES ('APPAREL', 'Apparel'), ('FOOTWEAR', 'Footwear'), ('GIFTS', 'Gifts')
GO
CREATE TABLE PS_DOC_HDR_EXT (DOC_ID bigint NOT NULL)
CREATE TABLE PS_TKT_HIST_EXT (BUS_DAT datetime NOT NULL, DOC_ID bigint NOT NULL)
CREATE TABLE PS_ORD_HIST_EXT (BUS_DAT datetime NOT NULL, DOC_ID bigint NOT NULL)
CREATE TABLE PS_VOID_HIST_EXT (BUS_DAT datetime NOT NULL, DOC_ID bigint NOT NULL)
CREATE TABLE PS_LWY_HIST_EXT (BUS_DAT datetime NOT NULL, DOC_ID bigint NOT NULL)
GO

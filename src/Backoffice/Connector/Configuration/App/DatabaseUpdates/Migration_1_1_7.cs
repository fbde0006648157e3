/*
 * Defines the database migration for version 1.1.7. Major, Minor and Revision identify the
 * version, and Query returns a script that records 1.1.7 in bLoyalMigrations and then drops and
 * recreates the bLoyalFindCustomer stored procedure. That procedure links a ticket in PS_DOC_HDR
 * to the customer on its bLoyal cart. It updates or inserts the matching AR_CUST row, then copies
 * that customer's details into the ticket's PS_DOC_CONTACT rows.
 */
using System;
using System.Linq;

namespace Backoffice.Connector.Configuration.App.DatabaseUpdates
{
    /// <summary>
    /// Supplies its version and script only through overrides of the Migration members, and holds
    /// no state besides the script text.
    /// </summary>
    public class Migration_1_1_7 : Migration
    {
        /// <summary>
        /// Major, Minor and Revision together give 1.1.7, which must match the (1, 1, 7) tuple
        /// inserted at the start of Query, so the three properties and that literal change
        /// together.
        /// </summary>
        public override int Major
        {
            get
            {
                return 1;
            }
        }

        public override int Minor
        {
            get
            {
                return 1;
            }
        }

        public override int Revision
        {
            get
            {
                return 7;
            }
        }

        /// <summary>
        /// Concatenates the version insert with the procedure script, so one run of Query both
        /// records the migration and replaces bLoyalFindCustomer.
        /// </summary>
        public override String Query
        {
            get
            {
                // GO is a batch separator for client tools rather than T-SQL, and CREATE PROCEDURE
                // must be first in its batch, so this text only works when split on GO before
                // execution; the leading GO in the script leaves the insert alone in the first
                // batch.
                return "Insert bLoyalMigrations (Major, Minor, Revision) Values (1, 1, 7);" + DropAndCreatebLoyalFindCustomerStoredProcedure;
            }
        }

        private String DropAndCreatebLoyalFindCustomerStoredProcedure = @"
GO

IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyalFindCustomer')
    DROP PROCEDURE [dbo].[bLoyalFindCustomer]
GO

SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO





CREATE PROCEDURE [dbo].[bLoyalFindCustomer]
    @DocID                 T_DOC_ID,
    @DeviceCode            varchar(45),
    @StoreCode             varchar(45),
    @CPCustNum             varchar(45),       -- CUST_NO from PS_DOC_HDR
    @TktSalesRep           varchar(45),       -- SLS_REP from PS_DOC_HDR
    @CPCartUid             uniqueidentifier,  -- USER_BLOYAL_CARTUID from PS_DOC_HDR_EXT
    @CartUid               uniqueidentifier,  -- from bLoyalOrphanCartCheck OUTPUT
    @IsCalculatedCart      bit,               -- from bLoyalOrphanCartCheck OUTPUT
    @CartCustCode          varchar(45),       -- CustomerCode from bLoyalCarts (OrphanCartCheck OUTPUT)
    @CartCompany           varchar(225),      -- CustomerCompany from bLoyalCarts (OrphanCartCheck OUTPUT)
    @IsUseCustomerSalesRep bit,               -- from bLoyalConfiguration (read once in BEFORE_COMMIT)
    @CustomerSalesRep      varchar(45),       -- SLS_REP from AR_CUST (read once in BEFORE_COMMIT)
    @NameType              varchar(45)        -- CUST_NAM_TYP from AR_CUST (read once in BEFORE_COMMIT)
AS
BEGIN
    SET NOCOUNT ON;
    SET ANSI_WARNINGS ON;

    IF (@CartCustCode IS NULL OR @CartCustCode = ''
        OR @IsCalculatedCart IS NULL OR @IsCalculatedCart = 0
        OR @CPCartUid IS NULL OR @CPCartUid != @CartUid)
        RETURN;

    -- The cart's CustomerCategoryCode may carry the ExternalId of the customer's FIRST bLoyal
    -- classification (see CartProcessor.ResolveCustomerCategoryCode); otherwise it is the
    -- configured default. Either way it is only usable if it actually names a Counterpoint
    -- customer category - AR_CUST.CATEG_COD has FK_AR_CUST_AR_CATEG_COD, so an unknown code
    -- would throw rather than simply be ignored. Anything unrecognised resolves to NULL, and
    -- the customer's existing category is then left untouched.
    DECLARE @CategCod varchar(45);
    SELECT TOP 1 @CategCod = NULLIF(LTRIM(RTRIM(c.CustomerCategoryCode)), '')
    FROM bLoyalCarts c WHERE c.CartUid = @CartUid ORDER BY c.CartUid;

    IF @CategCod IS NOT NULL
       AND NOT EXISTS (SELECT 1 FROM AR_CATEG_COD a WHERE a.CATEG_COD = @CategCod)
        SET @CategCod = NULL;

    -- Used ONLY when creating a customer, where there is no existing category to preserve.
    -- An existing customer with no usable classification keeps whatever they already have.
    DECLARE @DefaultCategCod varchar(45);
    SELECT TOP 1 @DefaultCategCod = NULLIF(LTRIM(RTRIM(bLoyalCustomerCategoryCode)), '')
    FROM bLoyalConfiguration;

    IF @DefaultCategCod IS NOT NULL
       AND NOT EXISTS (SELECT 1 FROM AR_CATEG_COD a WHERE a.CATEG_COD = @DefaultCategCod)
        SET @DefaultCategCod = NULL;

    IF EXISTS (SELECT 1 FROM AR_CUST WHERE CUST_NO = @CartCustCode)
    BEGIN
        UPDATE dbo.PS_DOC_HDR
        SET CUST_NO = @CartCustCode,
            SLS_REP = CASE WHEN @CustomerSalesRep IS NOT NULL AND @CustomerSalesRep != '' AND @IsUseCustomerSalesRep = 1
                           THEN @CustomerSalesRep ELSE SLS_REP END
        WHERE DOC_ID = @DocID;

        UPDATE dbo.AR_CUST
        SET FST_NAM      = c.CustomerFirstName,
            LST_NAM      = c.CustomerLastName,
            EMAIL_ADRS_1 = c.CustomerEmail,
            PHONE_1      = c.CustomerPhoneNumber,
            ADRS_1       = c.CustomerAddress,
            ADRS_2       = c.CustomerAddress2,
            CITY         = c.CustomerCity,
            STATE        = c.CustomerStateCode,
            CNTRY        = c.CustomerCountryCode,
            ZIP_COD      = c.CustomerPostalCode,
            CATEG_COD    = COALESCE(@CategCod, AR_CUST.CATEG_COD),
            NAM = CASE
                      WHEN @NameType = 'B'
                           AND @CartCompany IS NOT NULL AND @CartCompany != ''
                           THEN c.CustomerCompany
                      WHEN @NameType IS NOT NULL AND @NameType != 'B'
                           AND c.CustomerFirstName IS NOT NULL AND c.CustomerFirstName != ''
                           THEN COALESCE(c.CustomerFirstName, '') + ' ' + COALESCE(c.CustomerLastName, '')
                      ELSE AR_CUST.NAM
                  END
        FROM dbo.AR_CUST
        JOIN (SELECT TOP 1 CustomerCode, CustomerFirstName, CustomerLastName, CustomerEmail,
                     CustomerPhoneNumber, CustomerAddress, CustomerAddress2, CustomerCity,
                     CustomerStateCode, CustomerCountryCode, CustomerPostalCode, CustomerCompany
              FROM bLoyalCarts WHERE CartUid = @CartUid AND CustomerCode = @CartCustCode
              ORDER BY CartUid) c ON c.CustomerCode = AR_CUST.CUST_NO
        WHERE AR_CUST.CUST_NO = @CartCustCode;
    END
    ELSE
    BEGIN
        INSERT INTO dbo.AR_CUST (
            CUST_NO, NAM, FST_NAM, LST_NAM, CUST_TYP, EMAIL_ADRS_1,
            CATEG_COD, PROMPT_NAM_ADRS, STR_ID, ADRS_1, ADRS_2, CITY,
            STATE, ZIP_COD, CNTRY, PHONE_1, SLS_REP, CUST_NAM_TYP, NO_MAX_CHK_AMT
        )
        SELECT TOP 1
            c.CustomerCode,
            COALESCE(c.CustomerFirstName, '') + ' ' + COALESCE(c.CustomerLastName, ''),
            c.CustomerFirstName, c.CustomerLastName,
            'C', c.CustomerEmail, COALESCE(@CategCod, @DefaultCategCod), 'S', c.StoreCode,
            c.CustomerAddress, c.CustomerAddress2, c.CustomerCity,
            c.CustomerStateCode, c.CustomerPostalCode, c.CustomerCountryCode,
            c.CustomerPhoneNumber, @TktSalesRep, 'P', 'Y'
        FROM bLoyalCarts c
        WHERE c.CartUid = @CartUid AND c.DeviceCode = @DeviceCode AND c.StoreCode = @StoreCode
        ORDER BY c.CartUid;

        UPDATE dbo.PS_DOC_HDR SET CUST_NO = @CartCustCode WHERE DOC_ID = @DocID;
    END

    IF NOT EXISTS (SELECT 1 FROM PS_DOC_CONTACT WHERE DOC_ID = @DocID)
        INSERT INTO PS_DOC_CONTACT (DOC_ID, CONTACT_ID) VALUES (@DocID, 1);

    UPDATE PS_DOC_CONTACT
    SET NAM = c.NAM, FST_NAM = c.FST_NAM, LST_NAM = c.LST_NAM, SALUTATION = c.SALUTATION,
        ADRS_1 = c.ADRS_1, ADRS_2 = c.ADRS_2, ADRS_3 = c.ADRS_3,
        CITY = c.CITY, STATE = c.STATE, ZIP_COD = c.ZIP_COD, CNTRY = c.CNTRY,
        PHONE_1 = c.PHONE_1, PHONE_2 = c.PHONE_2, NAM_TYP = c.CUST_NAM_TYP,
        EMAIL_ADRS_1 = c.EMAIL_ADRS_1, EMAIL_ADRS_2 = c.EMAIL_ADRS_2,
        CONTCT_1 = c.CONTCT_1, CONTCT_2 = c.CONTCT_2, FAX_1 = c.FAX_1, FAX_2 = c.FAX_2
    FROM AR_CUST c
    WHERE PS_DOC_CONTACT.DOC_ID = @DocID AND c.CUST_NO = @CartCustCode;
END
GO
";
    }
}

/* The reporting database's tables that the purge deletes from (Firebird, dialect 3). Each
   processed mail has one meces_processed row; its spam, malware and recipient rows carry its
   uniqueguid. */
CREATE TABLE "meces_processed" ("uniqueguid" VARCHAR(38) NOT NULL PRIMARY KEY, "datetime" TIMESTAMP NOT NULL);
CREATE TABLE "meces_spam" ("uniqueguid" VARCHAR(38) NOT NULL);
CREATE TABLE "meces_malware" ("uniqueguid" VARCHAR(38) NOT NULL);
CREATE TABLE "meces_emailusers" ("emailid" VARCHAR(38) NOT NULL);
COMMIT;

/* The reporting database's tables (Firebird, dialect 3). Each processed mail has one
   meces_processed row, inbound (direction 0) or outbound (1); its spam rows name the anti-spam
   module that caught it (1 to 12), and its spam, malware and recipient rows carry its uniqueguid. */
CREATE TABLE "meces_processed" ("uniqueguid" VARCHAR(38) NOT NULL PRIMARY KEY, "datetime" TIMESTAMP NOT NULL, "direction" SMALLINT DEFAULT 0 NOT NULL);
CREATE TABLE "meces_spam" ("uniqueguid" VARCHAR(38) NOT NULL, "moduleid" SMALLINT DEFAULT 1 NOT NULL);
CREATE TABLE "meces_malware" ("uniqueguid" VARCHAR(38) NOT NULL);
CREATE TABLE "meces_emailusers" ("emailid" VARCHAR(38) NOT NULL);
COMMIT;

<?xml version="1.0" encoding="utf-8"?>
<!-- Fake NDR. The first line of the text is the subject, the rest the body. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" />
  <xsl:template match="/NDR">Undeliverable: <xsl:value-of select="SUBJECT" />
Your message did not reach some or all of the intended recipients.

   Subject: <xsl:value-of select="SUBJECT" />
   Sent: <xsl:value-of select="DATE" />

The following recipient could not be reached:

   <xsl:value-of select="RECIPIENT" />: 5.1.1 user unknown

Recipients of the message: <xsl:value-of select="MIME_RECIPIENTS" />
Reporting server: <xsl:value-of select="MACHINE_NAME" />
</xsl:template>
</xsl:stylesheet>

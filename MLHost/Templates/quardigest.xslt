<?xml version="1.0" encoding="utf-8"?>
<!-- Quarantine digest for one recipient. First line subject, rest body. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" />
  <xsl:template match="/DIGEST">Quarantine digest
Mail held in quarantine<xsl:if test="DATE_RANGE/START"> from <xsl:value-of select="DATE_RANGE/START" /></xsl:if> until <xsl:value-of select="DATE_RANGE/END" />.
<xsl:for-each select="RECIPIENT">
For <xsl:value-of select="ADDRESS" /> (<xsl:value-of select="TOTAL" /> items):
<xsl:for-each select="QUARANTINE/MAIL">
- <xsl:value-of select="@date" />  From: <xsl:value-of select="SENDER" />  Subject: <xsl:value-of select="SUBJECT" />
  Reason: <xsl:value-of select="REASON" />
  Approve: <xsl:value-of select="APPROVE_URL" />
  Preview: <xsl:value-of select="PREVIEW_URL" />
</xsl:for-each>
</xsl:for-each>
Quarantine: <xsl:value-of select="QUAR_URL" />
</xsl:template>
</xsl:stylesheet>

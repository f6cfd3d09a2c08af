<?xml version="1.0" encoding="utf-8"?>
<!-- Spam digest, for the administrator or a user. First line subject, rest body. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" />
  <xsl:template match="/SPAMDIGEST">Spam digest
Mail blocked from <xsl:value-of select="DATE_RANGE/START" /> until <xsl:value-of select="DATE_RANGE/END" />.
<xsl:for-each select="*[not(self::DATE_RANGE)]">
<xsl:value-of select="normalize-space(.)" /><xsl:text>&#10;</xsl:text>
</xsl:for-each>
</xsl:template>
</xsl:stylesheet>

<?xml version="1.0" encoding="utf-8"?>
<!-- Spam digest, for the administrator or a user. First line subject, rest body. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" />
  <xsl:variable name="nl"><xsl:text>&#10;</xsl:text></xsl:variable>
  <xsl:template match="/SPAMDIGEST">Spam digest
Mail blocked from <xsl:value-of select="DATE_RANGE/START" /> until <xsl:value-of select="DATE_RANGE/END" />.
<xsl:apply-templates select="*[not(self::DATE_RANGE)]" />
  </xsl:template>
  <xsl:template match="USER"><xsl:value-of select="$nl" />For <xsl:value-of select="." />:<xsl:value-of select="$nl" /></xsl:template>
  <xsl:template match="TOTAL">Total: <xsl:value-of select="." /><xsl:value-of select="$nl" /></xsl:template>
  <xsl:template match="SPAMDIST">
    <xsl:for-each select="REASON"><xsl:value-of select="@name" />: <xsl:value-of select="." /><xsl:value-of select="$nl" /></xsl:for-each>
  </xsl:template>
  <xsl:template match="SPAMLIST">
    <xsl:for-each select="MAIL">- <xsl:value-of select="DATE" />  From: <xsl:value-of select="SENDER" />  To: <xsl:value-of select="RECIPIENT" />  Subject: <xsl:value-of select="SUBJECT" />  Reason: <xsl:value-of select="REASON" /><xsl:value-of select="$nl" /></xsl:for-each>
  </xsl:template>
</xsl:stylesheet>

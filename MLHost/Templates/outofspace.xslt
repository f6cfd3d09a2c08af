<?xml version="1.0" encoding="utf-8"?>
<!-- Administrator notice: the quarantine disk is out of space. First line subject, rest body. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" />
  <xsl:template match="/">Quarantine out of disk space
The disk that holds the quarantine has run out of space. Blocked mail is delivered to its recipients with a [SPAM] subject until space is freed.
<xsl:value-of select="diskspace" />
</xsl:template>
</xsl:stylesheet>

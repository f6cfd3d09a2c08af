<?xml version="1.0" encoding="utf-8"?>
<!-- Administrator notice: the quarantine disk is low on space. First line subject, rest body. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" />
  <xsl:template match="/">Quarantine disk space is low
The disk that holds the quarantine is low on free space. Free some space before the quarantine stops holding mail.
<xsl:value-of select="diskspace" />
</xsl:template>
</xsl:stylesheet>

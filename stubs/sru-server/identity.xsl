<?xml version="1.0" encoding="UTF-8"?>
<!-- Retrieval stylesheet of the stand-in SRU server: each record as it was stored. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="@*|node()">
    <xsl:copy><xsl:apply-templates select="@*|node()"/></xsl:copy>
  </xsl:template>
</xsl:stylesheet>

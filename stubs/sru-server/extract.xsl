<?xml version="1.0" encoding="UTF-8"?>
<!-- Index stylesheet of the stand-in SRU server: 245 as Title and each 1XX $a as Author, for
     records with the MARC21 namespace or with none. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:z="http://indexdata.com/zebra-2.0">
  <xsl:template match="/">
    <z:record>
      <xsl:for-each select="*/*[local-name()='datafield'][@tag='245']">
        <z:index name="Title:w"><xsl:value-of select="."/></z:index>
      </xsl:for-each>
      <xsl:for-each select="*/*[local-name()='datafield'][starts-with(@tag,'1')]/*[@code='a']">
        <z:index name="Author:w"><xsl:value-of select="."/></z:index>
      </xsl:for-each>
    </z:record>
  </xsl:template>
</xsl:stylesheet>

<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html"/>
  <xsl:template match="/channellisting">
    <html>
      <head><title><xsl:value-of select="information/title"/></title></head>
      <body>
        <h1><xsl:value-of select="information/title"/></h1>
        <ul>
          <xsl:for-each select="channels/channel">
            <li><a href="{link}"><xsl:value-of select="title"/></a><xsl:text> </xsl:text><xsl:value-of select="description"/></li>
          </xsl:for-each>
        </ul>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>

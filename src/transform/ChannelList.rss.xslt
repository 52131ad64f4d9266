<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" indent="yes"/>
  <xsl:template match="/channellisting">
    <rss version="2.0">
      <channel>
        <xsl:copy-of select="information/title | information/link | information/description | information/copyright | information/ttl"/>
        <pubDate><xsl:value-of select="information/pubdate"/></pubDate>
        <xsl:for-each select="channels/channel">
          <item>
            <xsl:copy-of select="title | link | description"/>
            <guid isPermaLink="{guid/@ispermalink}"><xsl:value-of select="guid"/></guid>
            <pubDate><xsl:value-of select="pubdate"/></pubDate>
          </item>
        </xsl:for-each>
      </channel>
    </rss>
  </xsl:template>
</xsl:stylesheet>

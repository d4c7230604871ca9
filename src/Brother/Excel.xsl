<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" />
  <xsl:param name="promolist" />
  <xsl:template match="/">
    <html>
      <body>
        <table border="1">
          <tr><th>Promo</th><th>Description</th><th>Status</th><th>Account</th><th>Partner</th><th>Product</th><th>From</th><th>To</th><th>Owner</th></tr>
          <xsl:for-each select="$promolist">
            <tr><td><xsl:value-of select="promo-id" /></td><td><xsl:value-of select="description" /></td><td><xsl:value-of select="status" /></td><td><xsl:value-of select="account-id" /></td><td><xsl:value-of select="partner" /></td><td><xsl:value-of select="product" /></td><td><xsl:value-of select="date-from" /></td><td><xsl:value-of select="date-to" /></td><td><xsl:value-of select="owner" /></td></tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>

<?xml version="1.0"?>
<!-- The form block's default view: its fields with the values of FormData, the hidden honeypot, the error, the captcha and the submit. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" omit-xml-declaration="yes" />
  <xsl:param name="NextState" />
  <xsl:param name="StyleNode" />
  <xsl:param name="FormData" select="/.." />
  <xsl:param name="HoneypotName" />
  <xsl:param name="CaptchaActive" />
  <xsl:param name="CaptchaData" />
  <xsl:param name="DocID" />
  <xsl:param name="SourceDocID" />

  <xsl:template match="/Block">
    <xsl:variable name="ajax" select="not($StyleNode/SubmitAction) or $StyleNode/SubmitAction='ajax'" />
    <div class="FormBlock" id="FormBlock{@BlockID}" data-state="{$NextState}">
      <xsl:if test="$NextState='Workstation'"><p>Workstation preview of the form <xsl:value-of select="$StyleNode/Name" /></p></xsl:if>
      <xsl:value-of select="$StyleNode/FormData" disable-output-escaping="yes" />
      <p class="FormBlockMessage"><xsl:value-of select="$FormData/*/ErrorState" /></p>
      <xsl:for-each select="$StyleNode/FormFields/Field">
        <xsl:variable name="name" select="Name" />
        <p><label><xsl:value-of select="Label" /><xsl:text> </xsl:text>
          <input name="cmsForm{substring('sS', 1 + (SubjectLine=1), 1)}_{Name}" type="text">
            <xsl:if test="Type"><xsl:attribute name="type"><xsl:value-of select="Type" /></xsl:attribute></xsl:if>
            <xsl:if test="not(Type='file')"><xsl:attribute name="value"><xsl:value-of select="$FormData/*/*[name()=$name]" /></xsl:attribute></xsl:if>
          </input>
        </label></p>
      </xsl:for-each>
      <input name="cmsForms_{$HoneypotName}" value="" style="display:none" tabindex="-1" autocomplete="off" />
      <xsl:if test="$CaptchaActive=1 and ($ajax and $StyleNode/UseCaptcha=1 or not($ajax) and $StyleNode/UseCaptchaPost=1)">
        <p><script type="text/javascript" src="{$CaptchaData/ChallengeURL}?k={$CaptchaData/PublicKey}"></script></p>
      </xsl:if>
      <xsl:choose>
        <xsl:when test="$NextState='Workstation'" />
        <xsl:when test="$ajax">
          <input type="button" value="Submit" onclick="cmsFormSubmit(this.parentNode, {$DocID}, {@BlockID}, '{$StyleNode[not(PostSubmit='text')]/FollowupURL}')" />
          <div class="FormBlockThanks" style="display:none"><xsl:value-of select="$StyleNode/ThankYouData" disable-output-escaping="yes" /></div>
          <script type="text/javascript">
            function cmsFormSubmit(block, docID, blockID, followupURL) {
                var data = document.implementation.createDocument(null, 'Data', null);
                var add = function (parent, name, value) { var node = parent.appendChild(data.createElement(name)); node.textContent = value; return node; };
                block.querySelectorAll('[name^=cmsForm]').forEach(function (input) { add(data.documentElement, input.name, input.value); });
                var challenge = block.querySelector('[name=recaptcha_challenge_field]');
                if (challenge) {
                    var captcha = add(data.documentElement, 'Captcha', '');
                    add(captcha, 'RecaptchaChallenge', challenge.value);
                    add(captcha, 'RecaptchaResponse', block.querySelector('[name=recaptcha_response_field]').value);
                }
                SyvoLor.Cms.WebServices.SaferFormBlockAjax.ProcessComment(docID, blockID, new XMLSerializer().serializeToString(data), function (result) {
                    if (!result.status) block.querySelector('.FormBlockMessage').textContent = result.message;
                    else if (followupURL) location.href = followupURL;
                    else block.innerHTML = block.querySelector('.FormBlockThanks').innerHTML;
                }, function (error) { block.querySelector('.FormBlockMessage').textContent = error.get_message(); });
            }
          </script>
        </xsl:when>
        <xsl:otherwise><input type="submit" value="Submit" /></xsl:otherwise>
      </xsl:choose>
    </div>
  </xsl:template>
</xsl:stylesheet>

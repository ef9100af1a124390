* VfpTemplate.prg - the Visual FoxPro 9 library that FoxServer's VFPTemplateEngine appends to
* the script of every .vfp page. The engine replaces the ENVIRONMENT placeholder in Init with the
* request's PUBLIC variables and collections (_GET, _POST, _SERVER, _HEADERS, ...), creates
* _SCREEN.oEngine = CREATEOBJECT("VfpTemplateEngine") and returns the string that
* ProcessTemplate(cTemplate, <file>) gives back. It follows the script's RETURN, so it holds
* class definitions only.

DEFINE CLASS VfpTemplateEngine AS Custom
    cTemplateFile = ''

    PROCEDURE Init
        * The engine puts the request's environment on the next line
{ENVIRONMENT}
    ENDPROC

    * Turns the template into FoxPro code and runs it: literal text is written as it is,
    * <%= expr %> writes TRANSFORM(expr), <% code %> runs code. Returns the output.
    PROCEDURE ProcessTemplate(tcTemplate, tcFile)
        LOCAL lcRest, lcText, lcCode, lcScript, lcResult, lnPos, loText, loEx, lcCRLF
        lcCRLF = CHR(13) + CHR(10)
        This.cTemplateFile = IIF(VARTYPE(tcFile) = 'C', tcFile, '')
        lcRest = IIF(VARTYPE(tcTemplate) = 'C', tcTemplate, '')

        * Literal text never goes into the code: it is kept in a collection and the code
        * writes its items, so quotes, line breaks and long text need no escaping.
        loText = CREATEOBJECT('Collection')
        lcScript = 'LPARAMETERS toVfpTplText' + lcCRLF + ;
            'LOCAL lcVfpTplOut' + lcCRLF + ;
            "lcVfpTplOut = ''" + lcCRLF

        DO WHILE .T.
            lnPos = AT('<%', lcRest)
            lcText = IIF(lnPos = 0, lcRest, LEFT(lcRest, lnPos - 1))
            IF LEN(lcText) > 0
                loText.Add(lcText)
                lcScript = lcScript + 'lcVfpTplOut = lcVfpTplOut + toVfpTplText.Item(' + ;
                    TRANSFORM(loText.Count) + ')' + lcCRLF
            ENDIF
            IF lnPos = 0
                EXIT
            ENDIF

            lcRest = SUBSTR(lcRest, lnPos + 2)
            lnPos = AT('%>', lcRest)
            IF lnPos = 0
                ERROR 'Template error: <% without %> in ' + This.cTemplateFile
            ENDIF
            lcCode = LEFT(lcRest, lnPos - 1)
            lcRest = SUBSTR(lcRest, lnPos + 2)

            IF LEFT(lcCode, 1) == '='
                * <%= expr %>: the value of the expression, on one line
                lcScript = lcScript + 'lcVfpTplOut = lcVfpTplOut + TRANSFORM(' + ;
                    ALLTRIM(CHRTRAN(SUBSTR(lcCode, 2), CHR(9) + CHR(13) + CHR(10), '   ')) + ;
                    ')' + lcCRLF
            ELSE
                * <% code %>: FoxPro code, run as it is
                lcScript = lcScript + lcCode + lcCRLF
            ENDIF
        ENDDO
        lcScript = lcScript + 'RETURN lcVfpTplOut' + lcCRLF

        TRY
            lcResult = EXECSCRIPT(lcScript, loText)
        CATCH TO loEx
            ERROR loEx.Message + ' (' + This.cTemplateFile + ')'
        ENDTRY
        RETURN lcResult
    ENDPROC
ENDDEFINE

* A keyed collection for the request values: _GET.AddPair('Ana', 'name'), read back with
* _GET.Item('name'); GetKey('name') > 0 tells whether a key is there.
DEFINE CLASS CollectionManager AS Collection
    PROCEDURE AddPair(tvValue, tcKey)
        * A keyed collection cannot hold an item without a key
        IF VARTYPE(tcKey) # 'C' OR EMPTY(tcKey)
            RETURN .F.
        ENDIF
        IF This.GetKey(tcKey) > 0
            This.Remove(tcKey)
        ENDIF
        This.Add(tvValue, tcKey)
        RETURN .T.
    ENDPROC
ENDDEFINE

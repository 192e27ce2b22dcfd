/*
 * Turns XML strings into typed parameter, operation-state and user-information objects for the
 * DTM. Each factory builds its object with the DTM's tracer, XML schema path and data path, calls
 * Validate, and returns null when validation fails, so callers must check for null. Only
 * GetInstance4SetGetParameter goes through the communication module's XML provider. That provider
 * and the converter are looked up through CommModule on every access.
 */
namespace ZenbeFen.Communication.XmlProvider
{
    public class BaseXmlProvider
    {
        private CyleNor.CWBaseDTM _DTMModule;
        private BaseCommXmlProvider XmlProvider
        {
            get
            {
                return _DTMModule.CommModule.XMLConverter.CommXmlProvider;
            }
        }
        private BaseCommXMLConverter XmlConverter
        {
            get
            {
                return _DTMModule.CommModule.XMLConverter;
            }
        }
        internal BaseXmlProvider(CyleNor.CWBaseDTM dtmModule)
        {
            _DTMModule = dtmModule;
        }


        public BaseDefinitions.XmlParameters GetInstance4SetGetParameter(string xmlDocument)
        {
            // This is the only factory that passes a protocol id, taken from the converter, and
            // the only one that depends on CommModule being available.
            BaseDefinitions.XmlParameters Result =
                XmlProvider.GetInstance4SetGetParameter(
                                                        xmlDocument,
                                                        _DTMModule.Tracer,
                                                        _DTMModule.XMLSchemaPath,
                                                        _DTMModule.DtmDataPath,
                                                        XmlConverter.ProtocolId);
            if (!Result.Validate())
            {
                Result = null;
            }

            return Result;
        }

        public BaseDefinitions.XmlOperationState GetInstance4OperationState(string strOperationStateDoc)
        {
            // Built directly rather than through the comm provider, so it needs only the DTM's
            // tracer and paths, not CommModule.
            BaseDefinitions.XmlOperationState XmlOpStat =
                new BaseDefinitions.XmlOperationState(strOperationStateDoc,
                                                                                            _DTMModule.Tracer,
                                                                                            _DTMModule.XMLSchemaPath,
                                                                                            _DTMModule.DtmDataPath);
            if (!XmlOpStat.Validate())
            {
                XmlOpStat = null;
            }

            return XmlOpStat;
        }
        public BaseDefinitions.XmlUserInformation GetInstance4UserInformation(string strUserInfo)
        {
            // Follows the same construct-then-validate pattern as the operation-state factory,
            // with no CommModule dependency.
            BaseDefinitions.XmlUserInformation XmlUserInfo =
                new BaseDefinitions.XmlUserInformation(strUserInfo,
                                                                                         _DTMModule.Tracer,
                                                                                         _DTMModule.XMLSchemaPath,
                                                                                         _DTMModule.DtmDataPath);
            if (!XmlUserInfo.Validate())
            {
                XmlUserInfo = null;
            }

            return XmlUserInfo;
        }
    }
}

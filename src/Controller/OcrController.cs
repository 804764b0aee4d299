/*
 * Serves a set of POST endpoints that take a JSON array of base64 image strings, store the first
 * image, and return the result of one OCR call as a string. Each recognition kind has three
 * routes: one bare, one with an owner id, and one with an owner id and a system id. The first two
 * fill the missing ids with null and delegate to the third. The third runs three steps in a fixed
 * order: it saves the first image through _base64Service, builds a request value from HttpContext,
 * and calls _ocrService.General with a hard-coded kind string.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using CYTANIX.BS.Dev.Services;
using CYTANIX.PF.Abstractions.Interfaces;
using CYTANIX.PF.Utilities;
using CYTANIX.PF.Utilities.Services;
using System.Collections.Generic;
using System.Linq;
using CYTANIX.PF.Web.Controllers;
using CYTANIX.PF.Utilities.Service;

namespace CYTANIX.BS.Dev.Controller
{
    /// <summary>
    /// Each action's template is appended to this prefix, so the full bankcard path with both ids
    /// is bs/api/v3/dev/ocr/bankcard/{ownerId}/{sysId}. Where a literal segment and a parameter
    /// compete in the same position, routing prefers the literal. For example, general/basic
    /// reaches GeneralBasicByBase64 and not GeneralByBase64OwnerId with ownerId "basic".
    /// </summary>
    [Route("bs/api/v3/dev/ocr")]
    [ApiController]
    public class OcrController : BaseController
    {
        /// <summary>
        /// The OCR service. Every action hands it the owner, the system id, a fixed kind
        /// string and the first image. The kind string is the only thing that differs between the
        /// regions below.
        /// </summary>
        private readonly OcrService _ocrService;
        /// <summary>
        /// Unlike the private fields, this one is public, so any code holding the controller
        /// instance can read it. Being readonly, it is assigned only in the constructor.
        /// </summary>
        public readonly IConfigurationBuilderProvider _configurationBuilderService;
        private readonly IFileAndImage _fileAndImage;
        /// <summary>
        /// Each BySysId action calls Base64ToFileAndSaveAsync on this service before recognition,
        /// passing "ocr:path", the owner id and the first image string.
        /// </summary>
        private readonly Base64Service _base64Service;
        /// <summary>
        /// Public and readonly like _configurationBuilderService, and assigned only in the
        /// constructor.
        /// </summary>
        public readonly IConfiguration _config;


        #region bankcard

        /// <summary>
        /// 银行卡识别
        /// </summary>
        [HttpPost("bankcard")]
        public string BankCardByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // A POST to bs/api/v3/dev/ocr/bankcard has no ids in its path, so ownerId and sysId
            // both reach BankCardBySysId as null. The body array is passed on unchanged.
            return BankCardBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 银行卡识别
        /// </summary>
        [HttpPost("bankcard/{ownerId}")]
        public string BankCardByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Only the owner id comes from the path here. sysId is filled with null so that all
            // three bankcard routes share one method.
            return BankCardBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 银行卡识别
        /// </summary>
        [HttpPost("bankcard/{ownerId}/{sysId}")]
        public string BankCardBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Only the first element of the body is used, so a body of ["a","b"] saves and
            // recognizes "a" and ignores "b". An empty array [] makes First() throw
            // InvalidOperationException on this line, before the OCR service is reached. The owner
            // id, which may be null, goes to this save call as well as to General.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            // Built from the current HttpContext after the save call, then forwarded unchanged as
            // the last argument to General.
            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // The literal "bankcard" is the only value that tells General which kind of
            // recognition to run. The returned string becomes the response body, which ASP.NET
            // Core writes as plain text for a string return type.
            return _ocrService.General(ownerId, sysId, "bankcard", imgBase64.First(), req);
        }
        #endregion

        #region covidTest

        /// <summary>
        /// 核酸检测报告单识别
        /// </summary>
        [HttpPost("covid/test")]
        public string CovidTestByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Both ids are null here. The route has two literal segments, so the path is
            // bs/api/v3/dev/ocr/covid/test.
            return CovidTestBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 核酸检测报告单识别
        /// </summary>
        [HttpPost("covid/test/{ownerId}")]
        public string CovidTestByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Adds the owner id from the third path segment after ocr; sysId stays null.
            return CovidTestBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 核酸检测报告单识别
        /// </summary>
        [HttpPost("covid/test/{ownerId}/{sysId}")]
        public string CovidTestBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Uses the same "ocr:path" argument as every other region, so all recognition kinds
            // pass the same first argument to the save call.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // The kind string "covidTest" is independent of the route segments covid/test.
            // Renaming the route does not change what General receives.
            return _ocrService.General(ownerId, sysId, "covidTest", imgBase64.First(), req);
        }
        #endregion

        #region docDnalysis

        /// <summary>
        /// 文档分析识别
        /// </summary>
        [HttpPost("doc/dnalysis")]
        public string DocDnalysisByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Both ids are null, and the body goes on as received.
            return DocDnalysisBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 文档分析识别
        /// </summary>
        [HttpPost("doc/dnalysis/{ownerId}")]
        public string DocDnalysisByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // The owner id comes from the path and sysId is filled with null.
            return DocDnalysisBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 文档分析识别
        /// </summary>
        [HttpPost("doc/dnalysis/{ownerId}/{sysId}")]
        public string DocDnalysisBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // First() is evaluated here and again in the General call. For a body bound to a list
            // this yields the same element both times.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            // Read from HttpContext on every call, so each request forwards its own values.
            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // "docDnalysis" must be passed exactly as written here, because this literal is what
            // General receives to pick the document analysis kind.
            return _ocrService.General(ownerId, sysId, "docDnalysis", imgBase64.First(), req);
        }
        #endregion

        #region facade

        /// <summary>
        /// 面相识别
        /// </summary>
        [HttpPost("facade")]
        public string FacadeByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Delegates with null ids so the facade logic lives only in FacadeBySysId.
            return FacadeBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 面相识别
        /// </summary>
        [HttpPost("facade/{ownerId}")]
        public string FacadeByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // A POST to facade/u1 gives ownerId "u1" and sysId null.
            return FacadeBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 面相识别
        /// </summary>
        [HttpPost("facade/{ownerId}/{sysId}")]
        public string FacadeBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Because the save comes before the OCR call, every facade request stores its first
            // image whether or not recognition later succeeds.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // The kind string matches the route segment "facade" exactly.
            return _ocrService.General(ownerId, sysId, "facade", imgBase64.First(), req);
        }
        #endregion

        #region formula

        /// <summary>
        /// 公式识别
        /// </summary>
        [HttpPost("formula")]
        public string FormulaByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Bare formula route: both ids are null.
            return FormulaBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 公式识别
        /// </summary>
        [HttpPost("formula/{ownerId}")]
        public string FormulaByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // The owner id is taken from the path and sysId is null.
            return FormulaBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 公式识别
        /// </summary>
        [HttpPost("formula/{ownerId}/{sysId}")]
        public string FormulaBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // The owner id goes to the save call unchanged, so a request without one passes null
            // to it.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // The second argument is the path's sysId, or null when reached through the two
            // shorter routes.
            return _ocrService.General(ownerId, sysId, "formula", imgBase64.First(), req);
        }
        #endregion

        #region healthCode

        /// <summary>
        /// 健康码数据识别
        /// </summary>
        [HttpPost("health/code")]
        public string HealthCodeByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Path health/code with no ids. Both ids are null.
            return HealthCodeBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 健康码数据识别
        /// </summary>
        [HttpPost("health/code/{ownerId}")]
        public string HealthCodeByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // The owner id follows health/code in the path, and sysId is null.
            return HealthCodeBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 健康码数据识别
        /// </summary>
        [HttpPost("health/code/{ownerId}/{sysId}")]
        public string HealthCodeBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Same save step as the other regions: the first image only, with the "ocr:path"
            // argument.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // The kind string is "healthCode", while the route writes it as two segments,
            // health/code.
            return _ocrService.General(ownerId, sysId, "healthCode", imgBase64.First(), req);
        }
        #endregion

        #region healthReport

        /// <summary>
        /// 体检报告单识别
        /// </summary>
        [HttpPost("health/report")]
        public string HealthReportByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Path health/report with no ids. Both ids are null.
            return HealthReportBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 体检报告单识别
        /// </summary>
        [HttpPost("health/report/{ownerId}")]
        public string HealthReportByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // The owner id comes from the path, and sysId is filled with null.
            return HealthReportBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 体检报告单识别
        /// </summary>
        [HttpPost("health/report/{ownerId}/{sysId}")]
        public string HealthReportBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // The save step is identical to every other region; only the kind passed on the last
            // line of this method differs.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // This kind string starts with an uppercase H ("HealthReport"), unlike the lowercase
            // first letter used by every other region. Any change that touches kind strings has to
            // keep this exact value.
            return _ocrService.General(ownerId, sysId, "HealthReport", imgBase64.First(), req);
        }
        #endregion

        #region idcard

        /// <summary>
        /// 身份证识别
        /// </summary>
        [HttpPost("idcard")]
        public string IdCardByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Both ids are null for the bare idcard route.
            return IdCardBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 身份证识别
        /// </summary>
        [HttpPost("idcard/{ownerId}")]
        public string IdCardByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // A POST to idcard/u1 gives ownerId "u1" and sysId null.
            return IdCardBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 身份证识别
        /// </summary>
        [HttpPost("idcard/{ownerId}/{sysId}")]
        public string IdCardBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // An empty body array throws at this First() call, so neither the save nor the OCR
            // call runs.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // Sends "idcard" as the kind along with the first image and the request value.
            return _ocrService.General(ownerId, sysId, "idcard", imgBase64.First(), req);
        }
        #endregion

        #region insurance

        /// <summary>
        /// 保险文档识别
        /// </summary>
        [HttpPost("insurance/documents")]
        public string InsuranceDocumentsByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // The route is insurance/documents, while the region is named insurance. Both ids are
            // null here.
            return InsuranceDocumentsBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 保险文档识别
        /// </summary>
        [HttpPost("insurance/documents/{ownerId}")]
        public string InsuranceDocumentsByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // The owner id comes from the path and sysId is filled with null.
            return InsuranceDocumentsBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 保险文档识别
        /// </summary>
        [HttpPost("insurance/documents/{ownerId}/{sysId}")]
        public string InsuranceDocumentsBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Only the first image of the body is saved and recognized.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // The kind string "insuranceDocuments" joins the two route segments in camel case.
            return _ocrService.General(ownerId, sysId, "insuranceDocuments", imgBase64.First(), req);
        }
        #endregion

        #region intelligentOcr

        /// <summary>
        /// 智能文字识别/通用文字识别识别
        /// </summary>
        [HttpPost("intelligent/ocr")]
        public string IntelligentOcrByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Path intelligent/ocr, which sits under the ocr prefix, so the full path is
            // bs/api/v3/dev/ocr/intelligent/ocr. Both ids are null.
            return IntelligentOcrBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 智能文字识别/通用文字识别识别
        /// </summary>
        [HttpPost("intelligent/ocr/{ownerId}")]
        public string IntelligentOcrByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // The owner id comes from the path, and sysId is null.
            return IntelligentOcrBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 智能文字识别/通用文字识别识别
        /// </summary>
        [HttpPost("intelligent/ocr/{ownerId}/{sysId}")]
        public string IntelligentOcrBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Same save call and argument order as the other regions.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // "intelligentOcr" is the kind sent to General for this route.
            return _ocrService.General(ownerId, sysId, "intelligentOcr", imgBase64.First(), req);
        }
        #endregion

        #region businessLicense

        /// <summary>
        /// 营业执照识别
        /// </summary>
        [HttpPost("business/license")]
        public string BusinessLicenseByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Path business/license with no ids. Both are null.
            return BusinessLicenseBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 营业执照识别
        /// </summary>
        [HttpPost("business/license/{ownerId}")]
        public string BusinessLicenseByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // The owner id is the third segment after ocr, and sysId is null.
            return BusinessLicenseBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 营业执照识别
        /// </summary>
        [HttpPost("business/license/{ownerId}/{sysId}")]
        public string BusinessLicenseBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // The save gets the first image string exactly as posted, without decoding or checking
            // here.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // The kind string "businessLicense" goes to General with the first image and the
            // request value.
            return _ocrService.General(ownerId, sysId, "businessLicense", imgBase64.First(), req);
        }
        #endregion

        #region lottery

        /// <summary>
        /// 彩票识别
        /// </summary>
        [HttpPost("lottery")]
        public string LotteryByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Bare lottery route: both ids are null.
            return LotteryBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 彩票识别
        /// </summary>
        [HttpPost("lottery/{ownerId}")]
        public string LotteryByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Fills sysId with null and passes the owner id through.
            return LotteryBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 彩票识别
        /// </summary>
        [HttpPost("lottery/{ownerId}/{sysId}")]
        public string LotteryBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // The first element is used for both the save and the OCR call, so they always receive
            // the same image string.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // "lottery" is forwarded as the kind.
            return _ocrService.General(ownerId, sysId, "lottery", imgBase64.First(), req);
        }
        #endregion

        #region medicalDetail

        /// <summary>
        /// 医疗费用清单识别
        /// </summary>
        [HttpPost("medical/detail")]
        public string MedicalDetailByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Path medical/detail with no ids. Both are null.
            return MedicalDetailBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 医疗费用清单识别
        /// </summary>
        [HttpPost("medical/detail/{ownerId}")]
        public string MedicalDetailByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // The owner id comes from the path, and sysId is null.
            return MedicalDetailBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 医疗费用清单识别
        /// </summary>
        [HttpPost("medical/detail/{ownerId}/{sysId}")]
        public string MedicalDetailBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // The medical regions use the same save step and argument as the rest.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // "medicalDetail" selects the kind in General.
            return _ocrService.General(ownerId, sysId, "medicalDetail", imgBase64.First(), req);
        }
        #endregion

        #region medicalInvoice

        /// <summary>
        /// 医疗发票识别
        /// </summary>
        [HttpPost("medical/invoice")]
        public string MedicalInvoiceByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Path medical/invoice with both ids null.
            return MedicalInvoiceBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 医疗发票识别
        /// </summary>
        [HttpPost("medical/invoice/{ownerId}")]
        public string MedicalInvoiceByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // A POST to medical/invoice/u1 gives ownerId "u1" and sysId null.
            return MedicalInvoiceBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 医疗发票识别
        /// </summary>
        [HttpPost("medical/invoice/{ownerId}/{sysId}")]
        public string MedicalInvoiceBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Stores the first image before recognition, as every region does.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // Sends the "medicalInvoice" kind.
            return _ocrService.General(ownerId, sysId, "medicalInvoice", imgBase64.First(), req);
        }
        #endregion

        #region medicalOutpatient

        /// <summary>
        /// 门诊病历识别
        /// </summary>
        [HttpPost("medical/outpatient")]
        public string MedicalOutpatientByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Path medical/outpatient with both ids null.
            return MedicalOutpatientBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 门诊病历识别
        /// </summary>
        [HttpPost("medical/outpatient/{ownerId}")]
        public string MedicalOutpatientByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // The owner id comes from the path, and sysId is null.
            return MedicalOutpatientBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 门诊病历识别
        /// </summary>
        [HttpPost("medical/outpatient/{ownerId}/{sysId}")]
        public string MedicalOutpatientBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // An empty body array throws here, before the request value is built.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // "medicalOutpatient" is passed as the kind.
            return _ocrService.General(ownerId, sysId, "medicalOutpatient", imgBase64.First(), req);
        }
        #endregion

        #region medicalPrescription

        /// <summary>
        /// 处方笺识别
        /// </summary>
        [HttpPost("medical/prescription")]
        public string MedicalPrescriptionByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Path medical/prescription with both ids null.
            return MedicalPrescriptionBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 处方笺识别
        /// </summary>
        [HttpPost("medical/prescription/{ownerId}")]
        public string MedicalPrescriptionByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Passes the owner id and fills sysId with null.
            return MedicalPrescriptionBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 处方笺识别
        /// </summary>
        [HttpPost("medical/prescription/{ownerId}/{sysId}")]
        public string MedicalPrescriptionBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Same save step with "ocr:path".
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // "medicalPrescription" goes to General as the kind.
            return _ocrService.General(ownerId, sysId, "medicalPrescription", imgBase64.First(), req);
        }
        #endregion

        #region medicalReciptsClassify

        /// <summary>
        /// 医疗单证分类识别
        /// </summary>
        [HttpPost("medical/recipts/classify")]
        public string MedicalReciptsClassifyByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Path medical/recipts/classify, three literal segments. Both ids are null.
            return MedicalReciptsClassifyBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 医疗单证分类识别
        /// </summary>
        [HttpPost("medical/recipts/classify/{ownerId}")]
        public string MedicalReciptsClassifyByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // The owner id follows the three literal segments, and sysId is null.
            return MedicalReciptsClassifyBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 医疗单证分类识别
        /// </summary>
        [HttpPost("medical/recipts/classify/{ownerId}/{sysId}")]
        public string MedicalReciptsClassifyBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Saves the first image string.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // The kind "medicalReciptsClassify" is spelled the same way as the route segment
            // recipts.
            return _ocrService.General(ownerId, sysId, "medicalReciptsClassify", imgBase64.First(), req);
        }
        #endregion

        #region medicalRecord

        /// <summary>
        /// 医疗病历识别
        /// </summary>
        [HttpPost("medical/record")]
        public string MedicalRecordByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Path medical/record with both ids null.
            return MedicalRecordBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 医疗病历识别
        /// </summary>
        [HttpPost("medical/record/{ownerId}")]
        public string MedicalRecordByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // The owner id comes from the path, and sysId is null.
            return MedicalRecordBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 医疗病历识别
        /// </summary>
        [HttpPost("medical/record/{ownerId}/{sysId}")]
        public string MedicalRecordBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Same save step as the other regions.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // Sends the "medicalRecord" kind.
            return _ocrService.General(ownerId, sysId, "medicalRecord", imgBase64.First(), req);
        }
        #endregion

        #region medicalReportDetection

        /// <summary>
        /// 医疗报告单识别
        /// </summary>
        [HttpPost("medical/report/detection")]
        public string MedicalReportDetectionByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Path medical/report/detection with both ids null.
            return MedicalReportDetectionBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 医疗报告单识别
        /// </summary>
        [HttpPost("medical/report/detection/{ownerId}")]
        public string MedicalReportDetectionByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Passes the owner id through and sets sysId to null.
            return MedicalReportDetectionBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 医疗报告单识别
        /// </summary>
        [HttpPost("medical/report/detection/{ownerId}/{sysId}")]
        public string MedicalReportDetectionBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Stores the first image before recognition.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // "medicalReportDetection" is the kind string.
            return _ocrService.General(ownerId, sysId, "medicalReportDetection", imgBase64.First(), req);
        }
        #endregion

        #region medicalStatement

        /// <summary>
        /// 医疗费用发票识别
        /// </summary>
        [HttpPost("medical/statement")]
        public string MedicalStatementByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Path medical/statement with both ids null.
            return MedicalStatementBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 医疗费用发票识别
        /// </summary>
        [HttpPost("medical/statement/{ownerId}")]
        public string MedicalStatementByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // The owner id comes from the path, and sysId is null.
            return MedicalStatementBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 医疗费用发票识别
        /// </summary>
        [HttpPost("medical/statement/{ownerId}/{sysId}")]
        public string MedicalStatementBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Saves the first image with "ocr:path".
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // Sends the "medicalStatement" kind.
            return _ocrService.General(ownerId, sysId, "medicalStatement", imgBase64.First(), req);
        }
        #endregion

        #region medicalSummary

        /// <summary>
        /// 医疗费用账单识别
        /// </summary>
        [HttpPost("medical/summary")]
        public string MedicalSummaryByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Path medical/summary with both ids null. A POST to medical/summary/diagnosis does
            // not reach the owner-id route below with ownerId "diagnosis", because the literal
            // route wins.
            return MedicalSummaryBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 医疗费用账单识别
        /// </summary>
        [HttpPost("medical/summary/{ownerId}")]
        public string MedicalSummaryByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // The owner id cannot be "diagnosis" on this route: medical/summary/diagnosis is
            // matched by MedicalSummaryDiagnosisByBase64 instead.
            return MedicalSummaryBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 医疗费用账单识别
        /// </summary>
        [HttpPost("medical/summary/{ownerId}/{sysId}")]
        public string MedicalSummaryBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Same save step as the other regions.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // Sends "medicalSummary" as the kind.
            return _ocrService.General(ownerId, sysId, "medicalSummary", imgBase64.First(), req);
        }
        #endregion

        #region medicalSummaryDiagnosis

        /// <summary>
        /// 医疗诊断证明识别
        /// </summary>
        [HttpPost("medical/summary/diagnosis")]
        public string MedicalSummaryDiagnosisByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Reached by medical/summary/diagnosis, ahead of the medical/summary/{ownerId} route,
            // because literal segments outrank parameters.
            return MedicalSummaryDiagnosisBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 医疗诊断证明识别
        /// </summary>
        [HttpPost("medical/summary/diagnosis/{ownerId}")]
        public string MedicalSummaryDiagnosisByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // A POST to medical/summary/diagnosis/u1 lands here with ownerId "u1". It is not sent
            // to MedicalSummaryBySysId with ownerId "diagnosis" and sysId "u1".
            return MedicalSummaryDiagnosisBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 医疗诊断证明识别
        /// </summary>
        [HttpPost("medical/summary/diagnosis/{ownerId}/{sysId}")]
        public string MedicalSummaryDiagnosisBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Saves the first image string.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // "medicalSummaryDiagnosis" is the kind passed to General.
            return _ocrService.General(ownerId, sysId, "medicalSummaryDiagnosis", imgBase64.First(), req);
        }
        #endregion

        #region meter

        /// <summary>
        /// 仪表识别
        /// </summary>
        [HttpPost("meter")]
        public string MeterByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Bare meter route: both ids are null.
            return MeterBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 仪表识别
        /// </summary>
        [HttpPost("meter/{ownerId}")]
        public string MeterByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // A POST to meter/u1 gives ownerId "u1" and sysId null.
            return MeterBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 仪表识别
        /// </summary>
        [HttpPost("meter/{ownerId}/{sysId}")]
        public string MeterBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Same save step as the other regions.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // Sends "meter" as the kind.
            return _ocrService.General(ownerId, sysId, "meter", imgBase64.First(), req);
        }
        #endregion

        #region travelCard

        /// <summary>
        /// 旅行证件识别
        /// </summary>
        [HttpPost("travel/card")]
        public string TravelCardByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Path travel/card with both ids null.
            return TravelCardBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 旅行证件识别
        /// </summary>
        [HttpPost("travel/card/{ownerId}")]
        public string TravelCardByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // The owner id comes from the path, and sysId is null.
            return TravelCardBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 旅行证件识别
        /// </summary>
        [HttpPost("travel/card/{ownerId}/{sysId}")]
        public string TravelCardBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Stores the first image before recognition.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // "travelCard" is the kind string for this route.
            return _ocrService.General(ownerId, sysId, "travelCard", imgBase64.First(), req);
        }
        #endregion

        #region generalBasic

        /// <summary>
        /// 通用 通用文字识别 
        /// </summary>
        [HttpPost("general/basic")]
        public string GeneralBasicByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Path general/basic. It is matched here rather than by GeneralByBase64OwnerId with
            // ownerId "basic", since the literal segment wins.
            return GeneralBasicBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 通用 通用文字识别 
        /// </summary>
        [HttpPost("general/basic/{ownerId}")]
        public string GeneralBasicByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // general/basic/u1 arrives here with ownerId "u1". It is not routed to GeneralBySysId
            // with ownerId "basic" and sysId "u1".
            return GeneralBasicBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 通用 通用文字识别 
        /// </summary>
        [HttpPost("general/basic/{ownerId}/{sysId}")]
        public string GeneralBasicBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Same save step as the other regions.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // Sends "generalBasic" as the kind.
            return _ocrService.General(ownerId, sysId, "generalBasic", imgBase64.First(), req);
        }
        #endregion

        #region general

        /// <summary>
        /// 通用 通用文字识别（高精度含位置高级版
        /// </summary>
        [HttpPost("general")]
        public string GeneralByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Bare general route: both ids are null.
            return GeneralBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 通用 通用文字识别（高精度含位置高级版
        /// </summary>
        [HttpPost("general/{ownerId}")]
        public string GeneralByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Takes any owner id except "basic", which the general/basic route captures. For
            // example, general/u1 gives ownerId "u1".
            return GeneralBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 通用 通用文字识别（高精度含位置高级版
        /// </summary>
        [HttpPost("general/{ownerId}/{sysId}")]
        public string GeneralBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Saves the first image with "ocr:path".
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // "general" is the kind string, which matches the route's first segment.
            return _ocrService.General(ownerId, sysId, "general", imgBase64.First(), req);
        }
        #endregion

        #region accurateBasic

        /// <summary>
        /// 通用 通用文字识别（高精度含位置版）
        /// </summary>
        [HttpPost("accurate/basic")]
        public string AccurateBasicByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Path accurate/basic, which takes precedence over accurate/{ownerId} for the segment
            // "basic".
            return AccurateBasicBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 通用 通用文字识别（高精度含位置版）
        /// </summary>
        [HttpPost("accurate/basic/{ownerId}")]
        public string AccurateBasicByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // accurate/basic/u1 reaches this method with ownerId "u1", not AccurateBySysId.
            return AccurateBasicBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 通用 通用文字识别（高精度含位置版）
        /// </summary>
        [HttpPost("accurate/basic/{ownerId}/{sysId}")]
        public string AccurateBasicBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Same save step as the other regions.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // Sends "accurateBasic" as the kind.
            return _ocrService.General(ownerId, sysId, "accurateBasic", imgBase64.First(), req);
        }
        #endregion

        #region accurate

        /// <summary>
        /// 通用 通用文字识别（高精度）
        /// </summary>
        [HttpPost("accurate")]
        public string AccurateByBase64([FromBody] IEnumerable<string> imgBase64)
        {
            // Bare accurate route: both ids are null.
            return AccurateBySysId(null, null, imgBase64);
        }

        /// <summary>
        /// 通用 通用文字识别（高精度）
        /// </summary>
        [HttpPost("accurate/{ownerId}")]
        public string AccurateByBase64OwnerId(string? ownerId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Takes any owner id except "basic", which the accurate/basic route captures.
            return AccurateBySysId(ownerId, null, imgBase64);
        }

        /// <summary>
        /// 通用 通用文字识别（高精度）
        /// </summary>
        [HttpPost("accurate/{ownerId}/{sysId}")]
        public string AccurateBySysId(string? ownerId, string? sysId, [FromBody] IEnumerable<string> imgBase64)
        {
            // Stores the first image before recognition.
            _base64Service.Base64ToFileAndSaveAsync("ocr:path", ownerId, imgBase64.First());

            var req = RequestPFUtil.ConvertHTByReqFormOrParamsS(HttpContext);

            // "accurate" is the kind string passed to General.
            return _ocrService.General(ownerId, sysId, "accurate", imgBase64.First(), req);
        }
        #endregion

        /// <summary>
        /// All dependencies come from dependency injection. Of the stored fields, only _ocrService
        /// and _base64Service are used by the actions shown.
        /// </summary>
        public OcrController(IConfiguration config, IFileAndImage fileAndImage, Base64Service base64Service, OcrService ocrService, IConfigurationBuilderProvider configurationBuilderService)
        {
            // ASP.NET Core activates a controller per request, so these fields hold their
            // references only for that request, whatever the services' own lifetimes are.
            _ocrService = ocrService;
            _configurationBuilderService = configurationBuilderService;
            _fileAndImage = fileAndImage;
            _base64Service = base64Service;
            _config = config;
        }
    }
}

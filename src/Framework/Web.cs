/*
 * Maps a BizException thrown by a controller action to a normal result that carries Success false
 * and the exception's code and message, while BaseController adds nothing to ControllerBase.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using CYTANIX.PF.Abstractions.Entity;
using CYTANIX.PF.Abstractions.Exceptions;

namespace CYTANIX.PF.Web.Controllers
{
    public abstract class BaseController : ControllerBase
    {
    }

    /// <summary>
    /// BizException 以 JSON 结果（success:false 及其代码与文字）返回
    /// </summary>
    public class BizExceptionFilter : IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            if (context.Exception is BizException ex)
            {
                context.Result = new ObjectResult(new ResultObject<object> { Success = false, Error = new Error { ErrorCode = ex.ErrorCode, ErrorText = ex.Message } });
                // Other exceptions are left unhandled here; the ObjectResult sets no status code,
                // so the reply keeps the default 200.
                context.ExceptionHandled = true;
            }
        }
    }
}

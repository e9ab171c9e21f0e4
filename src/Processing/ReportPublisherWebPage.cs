/*
 * Publishes exception reports inside an ASP.NET request. With a non-empty page URL, the reports go
 * into the current session under a shared key and the response is redirected to that page;
 * otherwise they go to the current handler when it implements IReportPublisher, and are dropped
 * when it does not. Errors while publishing are recorded through EmsInternalError and swallowed.
 */
using System;
using System.Web;
using PRINODOR.ExceptionManagement.Classes;

namespace PRINODOR.ExceptionManagement.Processing
{
    /// <summary>
    /// Summary description for ReportPublisherWebPage.
    /// </summary>
    public class ReportPublisherWebPage : IReportPublisher
    {
        /// <summary>
        /// Empty by default, so the parameterless constructor selects the handler path.
        /// </summary>
        private string _exceptionReportPageUrl = "";

        /// <summary>
        /// Constructor.
        /// -------------------------------------------------------------------
        /// </summary>
        public ReportPublisherWebPage()
            {
            }

        public ReportPublisherWebPage(string exceptionReportPageUrl)
            {
            _exceptionReportPageUrl = exceptionReportPageUrl;
            }

        public string ExceptionReportPageUrl
            {
            get {return _exceptionReportPageUrl;}
            set {_exceptionReportPageUrl = value;}
            }

        public virtual void PublishReports(ExceptionReportDictionary reports)
            {
            try
                {
                if (_exceptionReportPageUrl != null
                && _exceptionReportPageUrl.Length > 0)
                    {
                    HttpContext.Current.Session[ExceptionReportDictionary.WebSessionExceptionReportsDataKey]
                        = reports;
                    // Passing false skips Response.End, so no ThreadAbortException is raised here
                    // and the catch below is not hit.
                    HttpContext.Current.Response.Redirect(ExceptionReportPageUrl, false);
                    }
                else
                    {
                    // custom
                    IReportPublisher publisher
                        = HttpContext.Current.Handler as IReportPublisher;
                    if (publisher != null) publisher.PublishReports(reports);
                    }
                }
            catch (Exception Ex)
                {
                EmsInternalError.Add(Ex);
                // exception inside exception. just fail silently.
                }
            }
        }
    }

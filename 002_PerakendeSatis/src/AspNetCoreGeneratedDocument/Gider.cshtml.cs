/*
 * Renders an expense report page from a `GiderRaporViewModel`. It shows period buttons that
 * highlight the active `Donem`, and a GET filter form for a custom date range. Below these come
 * cards for daily revenue, expense and profit, and cards for expenses over the selected period,
 * the week, the month and overall. A table lists each expense, or shows a single placeholder row
 * when there are none. All figures come ready-made from the model; the view only chooses CSS
 * classes and formats values. The form is produced through a tag helper scope that must be opened,
 * populated, run, written and closed in that order.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line (2,2)-(2,32) "Views/Rapor/Gider.cshtml"
using PerakendeSatis;

#line default
#line hidden
#nullable disable
#nullable restore
#line (3,2)-(3,41) "Views/Rapor/Gider.cshtml"
using PerakendeSatis.Models;

#line default
#line hidden
#nullable disable

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Rapor/Gider.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Rapor_Gider : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<GiderRaporViewModel>
    {
        /// <summary>
        /// Holds the context of the tag helper currently being processed. It is set by `Begin` and
        /// replaced by `End`.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        /// <summary>
        /// Backing store for the scope manager, created on first use.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// The manager is wired to `StartTagHelperWritingScope` and `EndTagHelperWritingScope`.
        /// This lets a tag helper body be rendered into a buffer instead of straight to the
        /// response.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// Used both to set `FormTagHelper.Method` and to record the attribute on the context. With
        /// a GET method the form helper does not add an antiforgery token by default.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "get", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Wrapped in `HtmlString` so the class list is emitted as-is without encoding.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("row g-2 align-items-end mb-4"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Runs every helper added to a context against that element.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Each period button links back to this page with a fixed `donem` query value.
            WriteLiteral("\n<h4 class=\"mb-3\">Gider Raporu</h4>\n\n<div class=\"d-flex flex-wrap gap-2 mb-3\">\n    <a href=\"/Rapor/Gider?donem=gunluk\"");
            // The final argument, 3, is the number of `WriteAttributeValue` calls that follow
            // before `EndWriteAttribute`.
            BeginWriteAttribute("class", "\n       class=\"", 167, "\"", 259, 3);
            WriteAttributeValue("", 182, "btn", 182, 3, true);
            WriteAttributeValue(" ", 185, "btn-sm", 186, 7, true);
            // Plain string equality, so the match is case-sensitive. When `Donem` is "haftalik",
            // only the second button gets `btn-primary` and the rest stay outlined. For "ozel" or
            // any unlisted value, no button is highlighted.
            WriteAttributeValue(" ", 192, 
#nullable restore
#line (14,28)-(15,52) "Views/Rapor/Gider.cshtml"
Model.Donem == "gunluk" ? "btn-primary" : "btn-outline-primary"

#line default
#line hidden
#nullable disable
            , 193, 66, false);
            EndWriteAttribute();
            WriteLiteral(">\n        Günlük\n    </a>\n    <a href=\"/Rapor/Gider?donem=haftalik\"");
            BeginWriteAttribute("class", "\n       class=\"", 327, "\"", 421, 3);
            WriteAttributeValue("", 342, "btn", 342, 3, true);
            WriteAttributeValue(" ", 345, "btn-sm", 346, 7, true);
            WriteAttributeValue(" ", 352, 
#nullable restore
#line (20,28)-(21,53) "Views/Rapor/Gider.cshtml"
Model.Donem == "haftalik" ? "btn-primary" : "btn-outline-primary"

#line default
#line hidden
#nullable disable
            , 353, 68, false);
            EndWriteAttribute();
            WriteLiteral(">\n        Haftalık\n    </a>\n    <a href=\"/Rapor/Gider?donem=aylik\"");
            BeginWriteAttribute("class", "\n       class=\"", 488, "\"", 579, 3);
            WriteAttributeValue("", 503, "btn", 503, 3, true);
            WriteAttributeValue(" ", 506, "btn-sm", 507, 7, true);
            WriteAttributeValue(" ", 513, 
#nullable restore
#line (26,28)-(27,51) "Views/Rapor/Gider.cshtml"
Model.Donem == "aylik" ? "btn-primary" : "btn-outline-primary"

#line default
#line hidden
#nullable disable
            , 514, 65, false);
            EndWriteAttribute();
            WriteLiteral(">\n        Aylık\n    </a>\n    <a href=\"/Rapor/Gider?donem=tum\"");
            BeginWriteAttribute("class", "\n       class=\"", 641, "\"", 730, 3);
            WriteAttributeValue("", 656, "btn", 656, 3, true);
            WriteAttributeValue(" ", 659, "btn-sm", 660, 7, true);
            WriteAttributeValue(" ", 666, 
#nullable restore
#line (32,28)-(33,49) "Views/Rapor/Gider.cshtml"
Model.Donem == "tum" ? "btn-primary" : "btn-outline-primary"

#line default
#line hidden
#nullable disable
            , 667, 63, false);
            EndWriteAttribute();
            WriteLiteral(">\n        Tüm Kayıtlar\n    </a>\n</div>\n\n");
            // Opens the form's scope. The lambda is the form body; it is not run now, but only
            // when the helpers' output content is requested.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "49fb98adb7568d843154d2e6e097b178e743a943890beea5fc7604a568e50e887042", async() => {
                // The hidden field makes every submission of this form carry `donem=ozel`
                // alongside `baslangic` and `bitis`.
                WriteLiteral("\n    <input type=\"hidden\" name=\"donem\" value=\"ozel\" />\n\n    <div class=\"col-md-3\">\n        <label class=\"form-label small text-muted\">Başlangıç</label>\n        <input type=\"date\"\n               name=\"baslangic\"");
                BeginWriteAttribute("value", "\n               value=\"", 1037, "\"", 1102, 1);
                // The null-conditional yields null when `Baslangic` has no value, leaving the date
                // input empty. Otherwise the value has a four-digit year, two-digit month and
                // two-digit day, which is the format a date input accepts.
                WriteAttributeValue("", 1060, 
#nullable restore
#line (51,23)-(51,108) "Views/Rapor/Gider.cshtml"
Model.Baslangic?.ToString("yyyy-MM-dd")

#line default
#line hidden
#nullable disable
                , 1060, 42, false);
                EndWriteAttribute();
                WriteLiteral("\n               class=\"form-control form-control-sm\" />\n    </div>\n\n    <div class=\"col-md-3\">\n        <label class=\"form-label small text-muted\">Bitiş</label>\n        <input type=\"date\"\n               name=\"bitis\"");
                BeginWriteAttribute("value", "\n               value=\"", 1317, "\"", 1378, 1);
                // Same rule as the start date: a missing `Bitis` leaves the field blank.
                WriteAttributeValue("", 1340, 
#nullable restore
#line (59,23)-(59,98) "Views/Rapor/Gider.cshtml"
Model.Bitis?.ToString("yyyy-MM-dd")

#line default
#line hidden
#nullable disable
                , 1340, 38, false);
                EndWriteAttribute();
                WriteLiteral("\n               class=\"form-control form-control-sm\" />\n    </div>\n\n    <div class=\"col-md-2\">\n        <button class=\"btn btn-primary btn-sm w-100\">Filtrele</button>\n    </div>\n");
            }
            );
            // Helpers must be created and added to the context before attributes are applied and
            // the runner is called.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            // Copies "get" from the static attribute onto the helper so it renders the method
            // itself.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            // Added as a plain HTML attribute, so it passes through to the output without being
            // bound to any helper.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_1);
            // Lets each helper process the element and adjust its output.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If no helper replaced the content, the body lambda is executed now to fill it.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Writes the finished form element, body included.
            Write(__tagHelperExecutionContext.Output);
            // Closes the scope and restores the previous context. It must pair with the `Begin`
            // above, or later tag helpers would see the wrong context.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n\n<div class=\"row g-3 mb-4\">\n    <div class=\"col-md-4\">\n        <div class=\"card text-center p-3 h-100\">\n            <small class=\"text-muted\">Günlük Ciro</small>\n            <h4 class=\"text-success mb-0\">");
#nullable restore
#line (87,44)-(87,63) "Views/Rapor/Gider.cshtml"
// "C2" formats as currency with two decimals using the current culture's symbol and separators.
Write(Model.GunlukCiro.ToString("C2"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</h4>\n        </div>\n    </div>\n\n    <div class=\"col-md-4\">\n        <div class=\"card text-center p-3 h-100\">\n            <small class=\"text-muted\">Günlük Gider</small>\n            <h4 class=\"text-danger mb-0\">");
#nullable restore
#line (95,43)-(95,63) "Views/Rapor/Gider.cshtml"
Write(Model.BugunGider.ToString("C2"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</h4>\n        </div>\n    </div>\n\n    <div class=\"col-md-4\">\n        <div class=\"card text-center p-3 h-100\">\n            <small class=\"text-muted\">Günlük Kar</small>\n            <h4");
            // The 2 is the count of attribute values: the conditional colour class and the fixed
            // `mb-0`.
            BeginWriteAttribute("class", " class=\"", 2222, "\"", 2291, 2);
            // A profit of exactly zero counts as non-negative and is shown green. A value such as
            // -150 takes `text-danger`.
            WriteAttributeValue("", 2230, 
#nullable restore
#line (103,22)-(103,88) "Views/Rapor/Gider.cshtml"
Model.GunlukKar >= 0 ? "text-success" : "text-danger"

#line default
#line hidden
#nullable disable
            , 2230, 56, false);
            WriteAttributeValue(" ", 2286, "mb-0", 2287, 5, true);
            EndWriteAttribute();
            WriteLiteral(">\n                ");
#nullable restore
#line (104,17)-(104,35) "Views/Rapor/Gider.cshtml"
Write(Model.GunlukKar.ToString("C2"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n            </h4>\n        </div>\n    </div>\n\n    <div class=\"col-md-3\">\n        <div class=\"card text-center p-3 h-100\">\n            <small class=\"text-muted\">");
#nullable restore
#line (111,40)-(111,62) "Views/Rapor/Gider.cshtml"
// The period title is reused in this card's label and again in the summary bar below.
Write(Model.SeciliDonemBaslik);

#line default
#line hidden
#nullable disable
            WriteLiteral(" Gideri</small>\n            <h4 class=\"text-danger mb-0\">");
#nullable restore
#line (112,44)-(112,71) "Views/Rapor/Gider.cshtml"
// The selected-period total appears next to the fixed week and month totals, which do not depend
// on `Donem`.
Write(Model.SeciliDonemGider.ToString("C2"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</h4>\n        </div>\n    </div>\n\n    <div class=\"col-md-3\">\n        <div class=\"card text-center p-3 h-100\">\n            <small class=\"text-muted\">Bu Hafta Gider</small>\n            <h4 class=\"text-danger mb-0\">");
#nullable restore
#line (120,44)-(120,63) "Views/Rapor/Gider.cshtml"
Write(Model.HaftaGider.ToString("C2"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</h4>\n        </div>\n    </div>\n\n    <div class=\"col-md-3\">\n        <div class=\"card text-center p-3 h-100\">\n            <small class=\"text-muted\">Bu Ay Gider</small>\n            <h4 class=\"text-danger mb-0\">");
#nullable restore
#line (128,44)-(128,60) "Views/Rapor/Gider.cshtml"
Write(Model.AyGider.ToString("C2"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</h4>\n        </div>\n    </div>\n\n    <div class=\"col-md-3\">\n        <div class=\"card text-center p-3 h-100\">\n            <small class=\"text-muted\">Toplam Gider</small>\n            <h4 class=\"text-danger mb-0\">");
#nullable restore
#line (136,44)-(136,65) "Views/Rapor/Gider.cshtml"
Write(Model.ToplamGider.ToString("C2"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</h4>\n        </div>\n    </div>\n</div>\n\n<div class=\"alert alert-light border d-flex justify-content-between flex-wrap gap-2\">\n    <span>\n        <strong>Seçili Dönem:</strong> ");
#nullable restore
#line (143,38)-(143,60) "Views/Rapor/Gider.cshtml"
Write(Model.SeciliDonemBaslik);

#line default
#line hidden
#nullable disable
            WriteLiteral("\n    </span>\n    <span>\n        <strong>Kayıt Sayısı:</strong> ");
#nullable restore
#line (146,38)-(146,60) "Views/Rapor/Gider.cshtml"
// The view expects `Giderler` to be non-null, since it reads `Count` directly here and in the
// table below.
Write(Model.Giderler.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral("\n    </span>\n</div>\n\n<table class=\"table table-sm table-hover table-bordered align-middle\">\n    <thead class=\"table-light small\">\n        <tr>\n            <th style=\"width:120px\">Tarih</th>\n            <th style=\"width:160px\">Kategori</th>\n            <th>Açıklama</th>\n            <th class=\"text-end\" style=\"width:140px\">Tutar</th>\n        </tr>\n    </thead>\n\n    <tbody>\n");
#nullable restore
#line (160,5)-(173,5) "Views/Rapor/Gider.cshtml"
// With no records, a single row spanning all four columns shows the empty message instead of data
// rows.
if (Model.Giderler.Count == 0)
{

#line default
#line hidden
#nullable disable
            WriteLiteral("            <tr>\n                <td colspan=\"4\" class=\"text-center text-muted\">\n                    Gider kaydı bulunamadı\n                </td>\n            </tr>\n");
#nullable restore
#line (167,5)-(173,5) "Views/Rapor/Gider.cshtml"
}
else
{
    // Rows are written in the collection's own order; the view applies no sorting.
    foreach (var g in Model.Giderler)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <tr>\n                    <td>");
#nullable restore
#line (176,22)-(176,46) "Views/Rapor/Gider.cshtml"
// Only the date part is shown, in the current culture's short date form.
Write(g.Tarih.ToShortDateString());

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                    <td>");
#nullable restore
#line (177,22)-(177,33) "Views/Rapor/Gider.cshtml"
// `Write` HTML-encodes category and description text, so any markup in them is shown literally.
Write(g.Kategori);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                    <td>");
#nullable restore
#line (178,22)-(178,34) "Views/Rapor/Gider.cshtml"
Write(g.Aciklama);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                    <td class=\"text-end text-danger\">");
#nullable restore
#line (179,51)-(179,68) "Views/Rapor/Gider.cshtml"
// Amounts use the same currency format as the summary cards.
Write(g.Tutar.ToString("C2"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                </tr>\n");
#nullable restore
#line (181,5)-(182,5) "Views/Rapor/Gider.cshtml"
    }
}

#line default
#line hidden
#nullable disable
            // Closes the table for both the empty and the filled case.
            WriteLiteral("    </tbody>\n</table>\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The view activator sets these injected helpers before `ExecuteAsync` is called.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<GiderRaporViewModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591

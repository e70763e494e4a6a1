/*
 * Renders a best-sellers table from a sequence of untyped rows. Each row is read through
 * `dynamic`, so the `Urun`, `Adet` and `Ciro` members are looked up only at render time. Rows are
 * numbered in the order the model enumerates them. The view does no sorting, filtering or
 * formatting of its own.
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
#line (2,2)-(2,32) "Views/Rapor/EnCokSatanlar.cshtml"
using PerakendeSatis;

#line default
#line hidden
#nullable disable

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Rapor/EnCokSatanlar.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Rapor_EnCokSatanlar : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<IEnumerable<object>>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n<h2>En Çok Satan Ürünler</h2>\r\n\r\n<table class=\"table table-bordered table-striped mt-3\">\r\n\r\n    <thead>\r\n        <tr>\r\n            <th>#</th>\r\n            <th>Ürün</th>\r\n            <th>Satılan Adet</th>\r\n            <th>Ciro</th>\r\n        </tr>\r\n    </thead>\r\n\r\n    <tbody>\r\n\r\n");
            // Running row number, starting at 1. For three items the `#` column shows 1, 2, 3.
            int sira = 1;
            WriteLiteral("\r\n");
            // An empty model leaves the header row and an empty `tbody`. Member access on each
            // item is late-bound, so a row object lacking `Urun`, `Adet` or `Ciro` fails with a
            // runtime binder error here rather than at build time.
            foreach (dynamic item in Model)
            {
                WriteLiteral("            <tr>\r\n                <td>");
                Write(sira);
                WriteLiteral("</td>\r\n                <td>");
                // `Write` HTML-encodes the value, so markup in a product name appears as text.
                Write(item.Urun);
                WriteLiteral("</td>\r\n                <td>");
                Write(item.Adet);
                WriteLiteral("</td>\r\n                <td>");
                // `Ciro` is written with its default string conversion and no number format, then
                // the literal lira sign is appended.
                Write(item.Ciro);
                WriteLiteral(" ₺</td>\r\n            </tr>\r\n");
                // Incremented only after the row is written, so numbering stays 1-based.
                sira++;
            }
            WriteLiteral("\r\n    </tbody>\r\n\r\n</table>");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The view activator fills these `RazorInject` properties before `ExecuteAsync` runs.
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
        public IHtmlHelper<IEnumerable<object>> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591

/*
 * Renders the point-of-sale screen for a list of Urun products. The page has a metrics bar, an
 * exchange-rate strip, a searchable product table and an empty cart panel, followed by a Scripts
 * section whose browser code drives all interaction. The server sorts the model once and writes
 * each product as a table row. Each row's data-* attributes carry the id, name, barcode, stock,
 * currency and prices, and the script reads them back. The script keeps the cart in memory and
 * fixes one USD rate while USD items are in it. It posts the sale as JSON to the URL held by a
 * hidden anchor. Each tag helper element runs between a Begin and an End on one shared scope
 * manager.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using global::System.Text.Encodings.Web;
    using global::Microsoft.AspNetCore.Antiforgery;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Localization;
    using global::Microsoft.AspNetCore.Mvc.ModelBinding;
    using global::Microsoft.AspNetCore.Mvc.Razor;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.Routing;
    using global::Microsoft.AspNetCore.Mvc.TagHelpers;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    using global::Microsoft.Extensions.Configuration;
    using global::Microsoft.Extensions.Localization;
    using global::Microsoft.Extensions.Primitives;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using PerakendeSatis;
    using PerakendeSatis.Data;
    using PerakendeSatis.Models;
    using PerakendeSatis.Services;
#nullable restore
#line (1,2)-(6,1) "x:\PerakendeSatis-main\Views\_ViewImports.cshtml"
using Microsoft.AspNetCore.Antiforgery;

#line default
#line hidden
#nullable disable
#nullable restore
#line (7,2)-(14,1) "x:\PerakendeSatis-main\Views\_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.Localization;

#line default
#line hidden
#nullable disable
    // Page class for the Satis Index view, typed to List<Urun>, so Model is the product list. The
    // loops below enumerate it, so a null model would fail at the first OrderBy.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Satis/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Views_Satis_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<List<Urun>>
    #nullable disable
    {
        #line hidden
        #pragma warning disable 0649
        /// <summary>
        /// Context for the tag helper element currently being rendered. Begin assigns it and End
        /// reassigns it to whatever the scope manager returns, so it is only meaningful between one
        /// Begin/End pair.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        #pragma warning restore 0649
        #pragma warning disable 0169
        /// <summary>
        /// Receives the rendered value of the anchor's hidden attribute, which is written with
        /// nothing between BeginWriteTagHelperAttribute and EndWriteTagHelperAttribute, so the
        /// attribute is emitted in minimized form.
        /// </summary>
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        /// <summary>
        /// Backing store for the scope manager, created on first use by the property below and then
        /// reused for every tag helper element in this render.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Lazily builds the scope manager on first access, handing it the page's
        /// StartTagHelperWritingScope and EndTagHelperWritingScope so tag helper bodies are
        /// captured into separate buffers instead of going straight to the output.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                // Only the first access creates the manager; later Begin and End calls share the
                // same instance, so nested scopes stay on one stack.
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// Tag helper instances are replaced with fresh ones from CreateTagHelper for each element,
        /// so no state carries over between elements.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.LinkTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_LinkTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page strictly top to bottom, so the sequence of WriteLiteral and Write calls
        /// is the HTML order; moving a call moves markup. Values passed to Write are HTML-encoded,
        /// while WriteLiteral text is emitted as is.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\n");
#nullable restore
#line (2,2)-(5,7) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"

    // Sorts by product name using the server's current culture, so the order of letters such as Ç,
    // Ş or İ depends on the culture the request runs under. ToList fixes the order so the metrics
    // and the row loop see the same sequence.
    var siraliUrunler = Model.OrderBy(x => x.Ad, StringComparer.CurrentCulture).ToList();
    // Example: stocks 3, 0 and 5 give urunSayisi 3, stoktaOlanUrunSayisi 2 and toplamStok 8. Only
    // Stok > 0 counts as ready for sale, and a negative stock lowers the sum.
    var urunSayisi = siraliUrunler.Count;
    var stoktaOlanUrunSayisi = siraliUrunler.Count(x => x.Stok > 0);
    var toplamStok = siraliUrunler.Sum(x => x.Stok);

#line default
#line hidden
#nullable disable
            WriteLiteral("\n");
            // Opens the link element for the rates stylesheet. It is self-closing, so its body
            // delegate is empty.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("link", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "171cb18061e2da29a74399a20ec10d1771d1fcf5dc344c0f8d5fbda7aa1504d05983", async() => {
            }
            );
            // The URL resolution helper handles the "~/" prefix in the href, and the link helper
            // receives the same href through its Href property.
            __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_LinkTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.LinkTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_LinkTagHelper);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
            // Href comes from the shared static attribute, and AppendVersion is set to true so
            // LinkTagHelper adds a file-version query string to the stylesheet URL.
            __Microsoft_AspNetCore_Mvc_TagHelpers_LinkTagHelper.Href = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            __Microsoft_AspNetCore_Mvc_TagHelpers_LinkTagHelper.AppendVersion = 
#nullable restore
#line (1,163)-(1,167) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
true

#line default
#line hidden
#nullable disable
            ;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-append-version", __Microsoft_AspNetCore_Mvc_TagHelpers_LinkTagHelper.AppendVersion, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // Runs the attached helpers, fills in content only if no helper set it, writes the
            // result, and then End restores the outer context. Skipping End would leave later
            // elements nested in this one.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n");
            // Hidden anchor with id saleRequestEndpoint. Its href is resolved by routing from
            // controller Satis and action SatisKaydet. satisGonder reads this anchor's href
            // property, which the browser returns as an absolute URL, builds the POST URL from it
            // with odemeTipi and an optional quoteId added, and never shows the link itself.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "171cb18061e2da29a74399a20ec10d1771d1fcf5dc344c0f8d5fbda7aa1504d08007", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_2);
            // Controller and Action are set from the static attributes before RunAsync, because
            // AnchorTagHelper builds the href from them when it runs.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Controller = (string)__tagHelperAttribute_3.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_3);
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Action = (string)__tagHelperAttribute_4.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_4);
            // Nothing is written inside this attribute scope, so the buffer is empty and the
            // hidden attribute is added in minimized style, which keeps the anchor out of sight.
            BeginWriteTagHelperAttribute();
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __tagHelperExecutionContext.AddHtmlAttribute("hidden", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.Minimized);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // Top bar with three metric cards. Each strong element is filled by the Write call
            // that follows, in the same order as the counts computed above.
            WriteLiteral("\n<div class=\"sales-page pos-shell\">\n    <div class=\"pos-topbar mb-4\">\n        <div class=\"pos-heading\">\n            <span>Kasa Ekranı</span>\n            <h2>Perakende Satış</h2>\n        </div>\n\n        <div class=\"pos-metrics\">\n            <div class=\"pos-metric\">\n                <span>Toplam Ürün</span>\n                <strong>");
            // Total number of products in the model, including ones with zero or negative stock.
            Write(
#nullable restore
#line (318,26)-(318,38) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
   urunSayisi

#line default
#line hidden
#nullable disable
            );
            WriteLiteral("</strong>\n            </div>\n            <div class=\"pos-metric\">\n                <span>Satışa Hazır</span>\n                <strong>");
            // Count of products with stock above zero. Those are the only rows the script's filter
            // ever shows.
            Write(
#nullable restore
#line (322,26)-(322,51) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
   stoktaOlanUrunSayisi

#line default
#line hidden
#nullable disable
            );
            WriteLiteral("</strong>\n            </div>\n            <div class=\"pos-metric\">\n                <span>Toplam Stok</span>\n                <strong>");
            // Sum of all stock values across products, written at render time. Later sales in the
            // same page update row badges but not this figure.
            Write(
#nullable restore
#line (326,26)-(326,38) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
   toplamStok

#line default
#line hidden
#nullable disable
            );
            // Opens the exchange-rate strip. Its quote cards and status span start with
            // placeholder text that refreshMarket replaces.
            WriteLiteral("</strong>\n            </div>\n        </div>\n    </div>\n\n    <section class=\"market-strip\" aria-label=\"Harem Altın kurları\">\n        <span class=\"market-strip-title\">Harem Altın</span>\n");
#nullable restore
#line 333 "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
         // Emits one quote card per fixed code. refreshMarket looks up
         // marketState.quotes[data-market-code] for each card, writes the buy and sell values with
         // two to four decimals plus the source time, and leaves a card unchanged when its code is
         // missing from the response.
         foreach (var code in new[] { "USD", "EUR", "GRAM" })
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <div class=\"market-quote\" data-market-code=\"");
#nullable restore
#line (335,56)-(335,60) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
// The raw code goes into data-market-code, so it must match the keys used in the rates JSON
// exactly.
Write(code);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"><strong>");
#nullable restore
#line (335,74)-(335,104) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
// Only the display label differs for GRAM; the data attribute keeps the code itself.
Write(code == "GRAM" ? "Gr Altın" : code);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong><span data-market-value>Alış — / Satış —</span><small data-market-time>Kaynak saati bekleniyor</small></div>\n");
#nullable restore
#line 336 "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
        }

#line default
#line hidden
#nullable disable
            // Status box, search box and product table header. The script finds each of them by
            // id: durumMesaji for messages, marketRefresh to fetch rates on demand, marketStatus
            // for feed status, urunAra for search and barcode entry, and gorunenUrunSayisi for the
            // count that filtreUrunler writes after each filter pass.
            WriteLiteral("        <button type=\"button\" class=\"market-refresh\" id=\"marketRefresh\" title=\"Kurları yenile\" aria-label=\"Kurları yenile\"><i class=\"bi bi-arrow-clockwise\"></i></button>\n        <span class=\"market-status\" id=\"marketStatus\" role=\"status\">Kur bağlantısı bekleniyor...</span>\n    </section>\n    <div id=\"durumMesaji\" class=\"alert d-none mb-4\" role=\"alert\"></div>\n\n    <div class=\"row g-4 align-items-start\">\n        <div class=\"col-xl-7\">\n            <div class=\"card border-0 shadow-sm sales-panel product-panel\">\n                <div class=\"card-header bg-white border-0 p-4 pb-3\">\n                    <div class=\"d-flex flex-column flex-lg-row justify-content-between gap-3 align-items-lg-center\">\n                        <div>\n                            <h4 class=\"mb-1\">Ürünler</h4>\n                            <p class=\"text-muted mb-0\">Ürün adı yazın veya barkod okutun.</p>\n                        </div>\n\n                        <div class=\"product-search\">\n                            <i class=\"bi bi-upc-scan\"></i>\n     " +
"                       <input type=\"text\" id=\"urunAra\" class=\"form-control\" placeholder=\"Ürün ara veya barkod okut\" autocomplete=\"off\" />\n                        </div>\n                    </div>\n                </div>\n\n                <div class=\"card-body pt-0\">\n                    <div class=\"d-flex justify-content-between align-items-center product-meta\">\n                        <span>Listelenen ürün</span>\n                        <strong id=\"gorunenUrunSayisi\">0</strong>\n                    </div>\n\n                    <div id=\"urunler\" class=\"product-list mt-3\">\n                        <table class=\"table table-hover align-middle mb-0\">\n                            <thead>\n                                <tr>\n                                    <th>Ürün</th>\n                                    <th class=\"text-end\">Fiyat</th>\n                                    <th class=\"text-end\">Stok</th>\n                                    <th class=\"text-end\">Ekle</th>\n     " +
"                           </tr>\n                            </thead>\n                            <tbody>\n");
#nullable restore
#line 385 "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
                                // One row per product in sorted order. Every row gets the
                                // urunSatir class, which the script uses for filtering, stock
                                // updates and click-to-add.
                                foreach (var urun in siraliUrunler)
                                {
                                    // The fallback text is for display only. data-barkod below
                                    // gets an empty string instead, so a search can never match
                                    // the fallback wording.
                                    var barkod = string.IsNullOrWhiteSpace(urun.Barkod) ? "Barkod tanımlı değil" : urun.Barkod;
                                    // Picks the badge colour class: above zero is available, zero
                                    // or below is empty. The script's stokRozetSinifi applies the
                                    // same rule when stock changes after a sale.
                                    var stokSinifi = urun.Stok > 0 ? "is-available" : "is-empty";

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <tr");
            // The class attribute starts with urunSatir and adds is-disabled when stock is zero or
            // below, which dims the row. The click handler separately checks data-stok before
            // adding, so the class is only visual.
            BeginWriteAttribute("class", " class=\"", 4114, "\"", 4180, 2);
            WriteAttributeValue("", 4122, "urunSatir", 4122, 9, true);
#nullable restore
#line (391,111)-(391,152) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
WriteAttributeValue(" ", 4131, urun.Stok <= 0 ? "is-disabled" : string.Empty, 4132, 48, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("\n                                        data-ad=\"");
#nullable restore
#line (392,48)-(392,52) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
// data-ad is matched against the search text after tr-TR lower-casing, and it is the name the cart
// stores and escapes with htmlKacis when shown.
Write(urun.Ad);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\n                                        data-barkod=\"");
#nullable restore
#line (393,53)-(393,73) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
// An empty string when there is no barcode. normalizeText then gives "", so such a row matches
// only on name, or on every row when the search is empty.
Write(urun.Barkod ?? string.Empty);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\n                                        data-stok=\"");
#nullable restore
#line (394,51)-(394,57) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
// Stock as text. The script parses it with parseInt base 10, treats a missing value as 0, and
// rewrites it after a sale. Example: 5 with 2 sold becomes 3; 1 with 3 sold is clamped to 0.
Write(urun.Stok);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\n                                        data-id=\"");
#nullable restore
#line (395,49)-(395,55) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
// The id links a row to cart items and sale lines. Pressing Enter in the search box also compares
// it as text against the typed value, so typing an id adds that product when it is in stock.
Write(urun.Id);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\n                                        data-currency=\"");
#nullable restore
#line (396,56)-(396,78) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
// Rows whose currency is exactly "USD" are the only ones repriced by the script. Their TL price
// comes from data-usd-sell times a USD sell rate rather than from the server's SatisFiyat.
Write(urun.FiyatParaBirimi);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\n                                        data-usd-sell=\"");
#nullable restore
#line (397,56)-(397,139) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
// Written in invariant culture so the script's Number() sees a dot decimal. Example: 12.5 becomes
// "12.5", while a tr-TR "12,5" would give NaN. Without a USD price the attribute is left empty.
Write(urun.UsdSatisFiyat.HasValue ? urun.UsdSatisFiyat.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : null);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\n                                        data-fiyat=\"");
#nullable restore
#line (398,52)-(398,89) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
// TL price in invariant culture for parseFloat. For USD rows refreshMarket overwrites it with
// (usdSell × sell).toFixed(2), for example 10 × 34.5 gives "345.00", or with an empty string when
// no current quote is available.
Write(urun.SatisFiyat.ToString(System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
            WriteLiteral("\">\n                                        <td>\n                                            <div class=\"fw-semibold text-dark\">");
#nullable restore
#line (400,82)-(400,90) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
Write(urun.Ad);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n                                            <div class=\"small text-muted\">");
#nullable restore
#line (401,79)-(401,84) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
Write(barkod);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n                                        </td>\n                                        <td class=\"text-end fw-semibold product-unit-price\">");
#nullable restore
#line (403,94)-(405,22) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
 // Chooses the initial price text from ProductPricingService.IsUsd. For rows marked USD by
 // data-currency, refreshMarket later replaces this cell with the TL equivalent, or with the USD
 // amount when there is no rate.
 if (ProductPricingService.IsUsd(urun))
                                            {

#line default
#line hidden
#nullable disable
            WriteLiteral(" <span>");
#nullable restore
#line (406,50)-(406,101) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
// N2 uses the server's current culture for separators, unlike the data attributes, which use
// invariant culture.
Write(urun.UsdSatisFiyat.HasValue ? urun.UsdSatisFiyat.Value.ToString("N2") : null);

#line default
#line hidden
#nullable disable
            WriteLiteral(" USD</span> ");
#nullable restore
#line 406 "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
                                                                                                                                              ;
                                            }
                                            else
                                            {

#line default
#line hidden
#nullable disable
            WriteLiteral(" <span>");
#nullable restore
#line (409,50)-(409,83) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
// TL price shown with two decimals in the server culture, followed by the lira sign.
Write(urun.SatisFiyat.ToString("N2"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" ₺</span> ");
#nullable restore
#line 409 "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
                                           ;
                                            }
                                     

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                                        <td class=\"text-end\">\n                                            <span");
            // The badge class combines stock-badge, the availability class and stokBadge.
            // stoklariDusur finds the badge through stokBadge and rewrites the whole class string
            // when stock changes.
            BeginWriteAttribute("class", " class=\"", 5414, "\"", 5454, 3);
            WriteAttributeValue("", 5422, "stock-badge", 5422, 11, true);
            WriteAttributeValue(" ", 5433, 
#nullable restore
#line (414,105)-(414,116) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
stokSinifi

#line default
#line hidden
#nullable disable
            , 5434, 10, false);
            WriteAttributeValue(" ", 5444, "stokBadge", 5445, 10, true);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line (414,119)-(414,130) "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
// The badge text is the same stock number as data-stok, and both are updated together after a
// sale.
Write(urun.Stok);

#line default
#line hidden
#nullable disable
            // The plus pill is only decoration; the click handler is on the whole row, so clicking
            // anywhere on an in-stock row adds one unit.
            WriteLiteral("</span>\n                                        </td>\n                                        <td class=\"text-end\">\n                                            <span class=\"add-product-pill\">\n                                                <i class=\"bi bi-plus-lg\"></i>\n                                            </span>\n                                        </td>\n                                    </tr>\n");
#nullable restore
#line 421 "x:\PerakendeSatis-main\Views\Satis\Index.cshtml"
                                }

#line default
#line hidden
#nullable disable
            // Cart panel and payment area. sepetiGoster rebuilds the sepet tbody and updates
            // genelToplam, sepetKalemSayisi and toplamAdet. Example: 2 × 12.50 plus 1 × 3.00 shows
            // a total of 28,00 ₺, 2 items and 3 units. cartExchange is shown only while the cart
            // holds a USD item. fisYazdir decides whether a receipt window opens. nakitBtn,
            // kartBtn and temizleBtn start the sale or clear the cart.
            WriteLiteral("                            </tbody>\n                        </table>\n                    </div>\n                </div>\n            </div>\n        </div>\n\n        <div class=\"col-xl-5\">\n            <div class=\"card border-0 shadow-sm sales-panel cart-panel\">\n                <div id=\"cartExchange\" class=\"cart-exchange\" hidden><span id=\"cartExchangeText\"></span> <button type=\"button\" class=\"btn btn-sm btn-outline-secondary\" id=\"cartExchangeRefresh\"><i class=\"bi bi-arrow-clockwise\"></i> Kur Fiyatlarını Yenile</button></div>\n                <div class=\"card-header bg-white border-0 p-4 pb-3 d-flex flex-column flex-md-row justify-content-between gap-3 align-items-md-center\">\n                    <div>\n                        <h4 class=\"mb-1\">Sepet</h4>\n                        <p class=\"text-muted mb-0\">Adet ve fiyat satış öncesi düzenlenebilir.</p>\n                    </div>\n                    <div class=\"cart-badge\">\n                        <span id=\"sepetKalemSayisi\">0</span> kalem\n          " +
"          </div>\n                </div>\n\n                <div class=\"card-body p-0\">\n                    <div class=\"table-responsive sales-table-wrap\">\n                        <table class=\"table align-middle mb-0 sales-table\">\n                            <thead>\n                                <tr>\n                                    <th>Ürün</th>\n                                    <th class=\"text-center\">Adet</th>\n                                    <th class=\"text-end\">Birim</th>\n                                    <th class=\"text-end\">Toplam</th>\n                                    <th class=\"text-end\">Sil</th>\n                                </tr>\n                            </thead>\n                            <tbody id=\"sepet\"></tbody>\n                        </table>\n                    </div>\n\n                    <div class=\"sales-summary\">\n                        <div class=\"summary-amount\">\n                            <span>Genel Toplam</span>\n  " +
"                          <strong id=\"genelToplam\">0,00 ₺</strong>\n                        <small><span id=\"toplamAdet\">0</span> adet ürün seçildi</small>\n                        </div>\n\n                        <div class=\"form-check form-switch print-switch m-0\">\n                            <input class=\"form-check-input\" type=\"checkbox\" id=\"fisYazdir\" checked />\n                            <label class=\"form-check-label\" for=\"fisYazdir\">Satış sonrası fiş yazdır</label>\n                        </div>\n\n                        <div class=\"payment-actions\">\n                            <button id=\"nakitBtn\" class=\"btn btn-success btn-lg pay-btn\">\n                                <i class=\"bi bi-cash-stack\"></i>\n                                Nakit\n                            </button>\n                            <button id=\"kartBtn\" class=\"btn btn-primary btn-lg pay-btn\">\n                                <i class=\"bi bi-credit-card-2-front\"></i>\n                                Kart\n                            </button>\n             " +
"               <button id=\"temizleBtn\" class=\"btn btn-outline-secondary btn-lg pay-btn\">\n                                <i class=\"bi bi-trash3\"></i>\n                                Temizle\n                            </button>\n                        </div>\n                    </div>\n                </div>\n            </div>\n        </div>\n    </div>\n</div>\n\n<style>\n    .sales-page {\n        color: #0f172a;\n    }\n\n    .pos-shell {\n        max-width: 1380px;\n        margin: 0 auto;\n    }\n\n    .pos-topbar {\n        align-items: center;\n        background: #ffffff;\n        border: 1px solid rgba(15, 118, 110, 0.12);\n        border-radius: 22px;\n        box-shadow: 0 18px 45px rgba(15, 23, 42, 0.07);\n        display: flex;\n        gap: 1.25rem;\n        justify-content: space-between;\n        padding: 1rem 1.1rem;\n    }\n\n    .pos-heading span {\n        co" +
"lor: #0f766e;\n        display: block;\n        font-size: 0.76rem;\n        font-weight: 800;\n        letter-spacing: 0.14em;\n        text-transform: uppercase;\n    }\n\n    .pos-heading h2 {\n        color: #10231f;\n        font-size: 1.45rem;\n        font-weight: 800;\n        margin: 0;\n    }\n\n    .pos-metrics {\n        display: grid;\n        gap: 0.65rem;\n        grid-template-columns: repeat(3, minmax(118px, 1fr));\n    }\n\n    .pos-metric {\n        background: #f8fafc;\n        border: 1px solid #e2e8f0;\n        border-radius: 16px;\n        padding: 0.7rem 0.9rem;\n    }\n\n    .pos-metric span {\n        color: #64748b;\n        display: block;\n        font-size: 0.76rem;\n        font-weight: 700;\n        margin-bottom: 0.2rem;\n    }\n\n    .pos-metric strong {\n        color: #0f172a;\n        font-size: 1.25rem;\n        font-weight: 800;\n    }\n\n    .sales-panel {\n        border-rad" +
"ius: 22px;\n        overflow: hidden;\n    }\n\n    .product-panel {\n        min-height: 690px;\n    }\n\n    .cart-panel {\n        position: sticky;\n        top: 1rem;\n    }\n\n    .cart-badge {\n        background: #ecfeff;\n        border: 1px solid #bae6fd;\n        border-radius: 999px;\n        color: #0f766e;\n        font-weight: 700;\n        padding: 0.55rem 1rem;\n        white-space: nowrap;\n    }\n\n    .sales-table-wrap {\n        max-height: 405px;\n        min-height: 330px;\n    }\n\n    .sales-table thead th,\n    .product-list thead th {\n        background: #0f172a;\n        border-bottom: none;\n        color: #f8fafc;\n        font-size: 0.76rem;\n        font-weight: 800;\n        letter-spacing: 0.04em;\n        padding: 0.85rem 1rem;\n        text-transform: uppercase;\n    }\n\n    .sales-table td,\n    .product-list td {\n        padding: 0.95rem 1rem;\n        vertical-align: middle;\n    }\n\n    .sales-table tbody tr:last-ch" +
"ild td,\n    .product-list tbody tr:last-child td {\n        border-bottom: none;\n    }\n\n    .empty-cart {\n        padding: 2.6rem 1rem;\n        text-align: center;\n    }\n\n    .empty-cart i {\n        color: #0f766e;\n        display: inline-flex;\n        font-size: 2rem;\n        margin-bottom: 0.9rem;\n    }\n\n    .product-search {\n        align-items: center;\n        background: #f8fafc;\n        border: 1px solid #cbd5e1;\n        border-radius: 16px;\n        display: flex;\n        gap: 0.8rem;\n        min-width: min(100%, 380px);\n        padding: 0.85rem 1rem;\n    }\n\n    .product-search i {\n        color: #0f766e;\n        font-size: 1.15rem;\n    }\n\n    .product-search .form-control {\n        background: transparent;\n        border: none;\n        box-shadow: none;\n        padding: 0;\n    }\n\n    .product-meta {\n        color: #64748b;\n        font-size: 0.9rem;\n        margin-top: 1rem;\n    }\n\n    .product-list {\n      " +
"  border: 1px solid #e2e8f0;\n        border-radius: 18px;\n        max-height: 555px;\n        overflow-y: auto;\n    }\n\n    .urunSatir {\n        cursor: pointer;\n        transition: background-color 0.15s ease, transform 0.15s ease;\n    }\n\n    .urunSatir:hover {\n        background: #f0fdfa;\n        transform: translateX(2px);\n    }\n\n    .urunSatir.is-disabled {\n        opacity: 0.5;\n    }\n\n    .add-product-pill {\n        align-items: center;\n        background: #0f766e;\n        border-radius: 999px;\n        color: #ffffff;\n        display: inline-flex;\n        height: 30px;\n        justify-content: center;\n        width: 30px;\n    }\n\n    .stock-badge {\n        border-radius: 999px;\n        display: inline-flex;\n        font-size: 0.85rem;\n        font-weight: 700;\n        min-width: 56px;\n        justify-content: center;\n        padding: 0.35rem 0.75rem;\n    }\n\n    .stock-badge.is-available {\n        background: #dcfce7" +
";\n        color: #166534;\n    }\n\n    .stock-badge.is-empty {\n        background: #fee2e2;\n        color: #b91c1c;\n    }\n\n    .qty-control {\n        align-items: center;\n        display: inline-flex;\n        gap: 0.45rem;\n    }\n\n    .qty-btn {\n        border-radius: 10px;\n        height: 30px;\n        padding: 0;\n        width: 30px;\n    }\n\n    .qty-value {\n        font-weight: 700;\n        min-width: 26px;\n        text-align: center;\n    }\n\n    .price-input {\n        margin-left: auto;\n        max-width: 105px;\n        text-align: right;\n    }\n\n    .sales-summary {\n        background: #111827;\n        border-top: 1px solid rgba(255, 255, 255, 0.08);\n        display: grid;\n        gap: 1rem;\n        padding: 1.1rem;\n    }\n\n    .summary-amount {\n        background: #172133;\n        border: 1px solid rgba(148, 163, 184, 0.24);\n        border-radius: 18px;\n        display: flex;\n        flex-direction: column;\n        gap: 0.35rem;\n        padding: 1rem;\n    }\n\n " +
"   .summary-amount span {\n        color: #a7f3d0;\n        font-size: 0.82rem;\n        font-weight: 800;\n        text-transform: uppercase;\n        letter-spacing: 0.08em;\n    }\n\n    .summary-amount strong {\n        color: #facc15;\n        font-size: clamp(2rem, 2.6vw, 2.55rem);\n        font-weight: 800;\n        line-height: 1;\n    }\n\n    .summary-amount small {\n        color: #cbd5e1;\n        font-size: 0.95rem;\n    }\n\n    .print-switch {\n        background: #1f2937;\n        border: 1px solid rgba(148, 163, 184, 0.3);\n        border-radius: 999px;\n        color: #f8fafc;\n        padding: 0.75rem 1rem 0.75rem 2.85rem;\n    }\n\n    .print-switch .form-check-input {\n        margin-left: -1.8rem;\n    }\n\n    .pay-btn {\n        border-radius: 14px;\n        font-weight: 700;\n        min-height: 52px;\n    }\n\n    .pay-btn i {\n        margin-right: 0.35rem;\n    }\n\n    .payment-actions {\n        display: grid;\n        gap: 0.65rem;\n      " +
"  grid-template-columns: repeat(2, minmax(0, 1fr));\n    }\n\n    .payment-actions #temizleBtn {\n        background: #b91c1c;\n        border-color: #b91c1c;\n        color: #ffffff;\n        grid-column: 1 / -1;\n    }\n\n    .payment-actions #temizleBtn:hover {\n        background: #991b1b;\n        border-color: #991b1b;\n        color: #ffffff;\n    }\n\n    @media (max-width: 991.98px) {\n        .pos-topbar {\n            align-items: stretch;\n            flex-direction: column;\n        }\n\n        .pos-metrics {\n            grid-template-columns: repeat(2, minmax(120px, 1fr));\n            width: 100%;\n        }\n\n        .cart-panel {\n            position: static;\n        }\n    }\n\n    @media (max-width: 575.98px) {\n        .pos-metrics {\n            grid-template-columns: 1fr;\n        }\n\n        .payment-actions {\n            grid-template-columns: 1fr;\n        }\n\n        .pay-btn {\n            width: 100%;\n        }\n\n        .sales-table-wrap {\n            min-" +
"height: 320px;\n        }\n    }\n</style>\n\n");
            // Registers the Scripts section, which the layout renders. The script polls
            // /Satis/Kurlar every 15 seconds while the tab is visible, and a running fetch blocks
            // overlapping ones. The first USD item added fixes cartQuoteId and cartRate, and later
            // USD items reuse that rate until the cart has no USD item left. Only the cart refresh
            // button re-fixes the rate, and doing so overwrites manual USD prices. Escape clears
            // the cart without asking, F2 pays cash and F3 pays by card. A price edit that is not
            // a number or is negative shows a warning and redraws the old value.
            DefineSection("Scripts", async() => {
                // satisGonder opens the receipt window before the sale request, while still inside
                // the click or key handler. Browsers commonly block window.open calls made later
                // from a fetch callback. The window shows a placeholder first. It is sent to
                // /Satis/Fis/{satisId} on success, and closed on failure or when no satisId comes
                // back.
                WriteLiteral(@"
    <script>
        const paraFormat = new Intl.NumberFormat(""tr-TR"", {
            style: ""currency"",
            currency: ""TRY""
        });

        let sepet = [];
        let marketState = null, cartQuoteId = null, cartRate = null, marketLoading = false;

        async function refreshMarket() {
            if (marketLoading) return; marketLoading = true;
            try {
                const response = await fetch('/Satis/Kurlar', { cache: 'no-store', signal: AbortSignal.timeout(6000) });
                if (!response.ok || response.redirected) throw new Error();
                marketState = await response.json();
                document.querySelectorAll('[data-market-code]').forEach(element => {
                    const quote = marketState.quotes?.[element.dataset.marketCode];
                    if (!quote) return;
                    element.querySelector('[data-market-value]').textContent = 'Alış ' + quote.buy.toLocaleString('tr-TR', { minimumFractionDigits: 2, maximumFractionDigits: 4 }) + ' / Satış ' + quote.sell.toLocaleString('tr-TR', { minimumFractionDigits: 2, maximumFractionDigits: 4 });
                    element.querySelector('[data-market-time]').textContent = 'Kaynak: ' + quote.sourceTime;
                });
                document.getElementById('marketStatus').textContent = marketState.available ? 'Harem canlı yayın bağlantısı açık · USD ürünler USD satış kuru ile hesaplanır.' : 'Kur bağlantısı veya USD verisinin güncelliği doğrulanamadı. Görünen değerler son alınan verilerdir; USD satışı için güncel veri bekleniyor.';
            } catch {
                marketState = null; document.getElementById('marketStatus').textContent = 'Harem kur bağlantısı alınamıyor. TL satışları devam edebilir.';
            } finally { marketLoading = false; }
            document.querySelectorAll('.urunSatir[data-currency=""USD""]').forEach(row => {
                const quote = marketState?.available ? marketState.quotes?.USD : null;
                const usd = Number(row.dataset.usdSell);
                row.dataset.fiyat = quote ? (usd * quote.sell).toFixed(2) : '';
                row.querySelector('.product-unit-price').textContent = quote ? Number(row.dataset.fiyat).toLocaleString('tr-TR', { minimumFractionDigits: 2 }) + ' ₺' : usd.toLocaleString('tr-TR') + ' USD';
            });
        }

        function updateCartExchange() {
            const hasUsd = sepet.some(item => document.querySelector(`.urunSatir[data-id=""${item.id}""]`)?.dataset.currency === 'USD');
            if (!hasUsd) { cartQuoteId = null; cartRate = null; }
            document.getElementById('cartExchange').hidden = !hasUsd;
            if (hasUsd) document.getElementById('cartExchangeText').textContent = 'Sepette sabitlenen USD kuru: ' + Number(cartRate).toLocaleString('tr-TR', { minimumFractionDigits: 4 }) + ' TL';
        }

        document.getElementById('marketRefresh').onclick = refreshMarket;
        document.getElementById('cartExchangeRefresh').onclick = async () => {
            if (marketLoading) { durumMesajiGoster('warning', 'Kur güncellemesi devam ediyor. Tamamlanınca tekrar deneyin.'); return; }
            if (satisIsleniyor || !confirm('USD sepet fiyatları son kura göre yenilenecek. USD kalemlerindeki elle girilen fiyatlar da yenilenir. Devam edilsin mi?')) return;
            await refreshMarket();
            if (!marketState?.available) { durumMesajiGoster('warning', 'Güncel USD kuru alınamadı. Sepet fiyatları değiştirilmedi.'); return; }
            cartQuoteId = marketState.quoteId; cartRate = marketState.quotes.USD.sell;
            sepet.forEach(item => { const row = document.querySelector(`.urunSatir[data-id=""${item.id}""]`); if (row?.dataset.currency === 'USD') item.fiyat = Number((Number(row.dataset.usdSell) * cartRate).toFixed(2)); });
            sepetiGoster();
        };
        refreshMarket(); setInterval(() => { if (!document.hidden) refreshMarket(); }, 15000);
        let satisIsleniyor = false;

        function normalizeText(value) {
            return (value || """").toLocaleLowerCase(""tr-TR"").trim();
        }

        function paraYazdir(value) {
            return paraFormat.format(Number(value || 0));
        }

        function inputDegerYazdir(value) {
            return Number(value || 0).toFixed(2);
        }

        function htmlKacis(value) {
            return String(value ?? """").replace(/[&<>""']/g, ch => ({ ""&"": ""&amp;"", ""<"": ""&lt;"", "">"": ""&gt;"", '""': ""&quot;"", ""'"": ""&#39;"" }[ch]));
        }

        function durumMesajiGoster(type, message) {
            const box = document.getElementById(""durumMesaji"");
            box.className = `alert alert-${type} mb-4`;
            box.textContent = message;
        }

        function durumMesajiTemizle() {
            const box = document.getElementById(""durumMesaji"");
            box.className = ""alert d-none mb-4"";
            box.textContent = """";
        }

        function odemeButonlariniAyarla(isBusy) {
            satisIsleniyor = isBusy;
            document.querySelectorAll("".pay-btn"").forEach(button => {
                button.disabled = isBusy;
            });
        }

        function sepeteEkle(id, ad, fiyat) {
            const row = document.querySelector(`.urunSatir[data-id=""${id}""]`);
            if (row?.dataset.currency === 'USD') {
                if (!marketState?.available || !marketState.quoteId) { durumMesajiGoster('warning', 'USD ürünü için Harem kur bağlantısı bekleniyor.'); return; }
                if (!cartQuoteId) { cartQuoteId = marketState.quoteId; cartRate = marketState.quotes.USD.sell; }
                fiyat = Number((Number(row.dataset.usdSell) * cartRate).toFixed(2));
            }
            const mevcut = sepet.find(x => x.id === id);

            if (mevcut) {
                mevcut.adet++;
            } else {
                sepet.push({
                    id: id,
                    ad: ad,
                    fiyat: Number(fiyat),
                    adet: 1
                });
            }

            durumMesajiTemizle();
            sepetiGoster();
        }

        function sepetiGoster() {
            updateCartExchange();
            const tbody = document.getElementById(""sepet"");
            const toplamElement = document.getElementById(""genelToplam"");
            const sepetKalemSayisi = document.getElementById(""sepetKalemSayisi"");
            const toplamAdet = document.getElementById(""toplamAdet"");

            if (sepet.length === 0) {
                tbody.innerHTML = `
                    <tr>
                        <td colspan=""5"">
                            <div class=""empty-cart"">
                                <i class=""bi bi-bag-heart""></i>
                                <h5 class=""mb-2"">Sepet şu an boş</h5>
                                <p class=""text-muted mb-0"">Sağ taraftan ürün seçerek satış ekranını doldurabilirsiniz.</p>
                            </div>
                        </td>
                    </tr>`;

                toplamElement.textContent = paraYazdir(0);
                sepetKalemSayisi.textContent = ""0"";
                toplamAdet.textContent = ""0"";
                return;
            }

            let genelToplam = 0;
            let toplamAdetSayisi = 0;

            tbody.innerHTML = sepet.map(item => {
                const satirToplam = Number(item.fiyat) * Number(item.adet);
                genelToplam += satirToplam;
                toplamAdetSayisi += Number(item.adet);

                return `
                    <tr>
                        <td>
                            <div class=""fw-semibold text-dark"">${htmlKacis(item.ad)}</div>
                            <div class=""small text-muted"">Kalem No: ${item.id}</div>
                        </td>
                        <td class=""text-center"">
                            <div class=""qty-control justify-content-center"">
                                <button type=""button"" onclick=""adetAzalt(${item.id})"" class=""btn btn-outline-danger qty-btn"">-</button>
                                <span class=""qty-value"">${item.adet}</span>
                                <button type=""button"" onclick=""adetArtir(${item.id})"" class=""btn btn-outline-success qty-btn"">+</button>
                            </div>
                        </td>
                        <td class=""text-end"">
                            <input type=""number""
                                   class=""form-control price-input""
                                   value=""${inputDegerYazdir(item.fiyat)}""
                                   step=""0.01""
                                   min=""0""
                                   onchange=""fiyatDegistir(${item.id}, this.value)"">
                        </td>
                        <td class=""text-end fw-semibold"">${paraYazdir(satirToplam)}</td>
                        <td class=""text-end"">
                            <button type=""button"" class=""btn btn-outline-secondary btn-sm"" onclick=""urunuSepettenSil(${item.id})"">
                                <i class=""bi bi-x-lg""></i>
                            </button>
                        </td>
                    </tr>`;
            }).join("""");

            toplamElement.textContent = paraYazdir(genelToplam);
            sepetKalemSayisi.textContent = sepet.length.toString();
            toplamAdet.textContent = toplamAdetSayisi.toString();
        }

        function fiyatDegistir(id, yeniFiyat) {
            const urun = sepet.find(x => x.id === id);
            const fiyat = parseFloat(yeniFiyat);

            if (!urun) {
                return;
            }

            if (Number.isNaN(fiyat) || fiyat < 0) {
                durumMesajiGoster(""warning"", ""Geçerli bir fiyat girin."");
                sepetiGoster();
                return;
            }

            urun.fiyat = fiyat;
            sepetiGoster();
        }

        function adetArtir(id) {
            const urun = sepet.find(x => x.id === id);
            if (!urun) {
                return;
            }

            urun.adet++;
            sepetiGoster();
        }

        function adetAzalt(id) {
            const urun = sepet.find(x => x.id === id);
            if (!urun) {
                return;
            }

            urun.adet--;

            if (urun.adet <= 0) {
                sepet = sepet.filter(x => x.id !== id);
            }

            sepetiGoster();
        }

        function urunuSepettenSil(id) {
            sepet = sepet.filter(x => x.id !== id);
            sepetiGoster();
        }

        function filtreUrunler() {
            const arama = normalizeText(document.getElementById(""urunAra"").value);
            let gorunen = 0;

            document.querySelectorAll("".urunSatir"").forEach(satir => {
                const stok = parseInt(satir.dataset.stok || ""0"", 10);
                const ad = normalizeText(satir.dataset.ad);
                const barkod = normalizeText(satir.dataset.barkod);
                const eslesiyor = arama === """" || ad.includes(arama) || barkod.includes(arama);
                const goster = stok > 0 && eslesiyor;

                satir.style.display = goster ? """" : ""none"";

                if (goster) {
                    gorunen++;
                }
            });

            document.getElementById(""gorunenUrunSayisi"").textContent = gorunen.toString();
        }

        function stokRozetSinifi(stok) {
            return stok > 0 ? ""stock-badge is-available stokBadge"" : ""stock-badge is-empty stokBadge"";
        }

        function stoklariDusur(kalemler) {
            kalemler.forEach(kalem => {
                const satir = document.querySelector(`.urunSatir[data-id='${kalem.UrunId}']`);
                if (!satir) {
                    return;
                }

                const mevcutStok = parseInt(satir.dataset.stok || ""0"", 10);
                const yeniStok = Math.max(0, mevcutStok - Number(kalem.Adet));
                satir.dataset.stok = yeniStok.toString();

                const rozet = satir.querySelector("".stokBadge"");
                if (rozet) {
                    rozet.className = stokRozetSinifi(yeniStok);
                    rozet.textContent = yeniStok.toString();
                }

                if (yeniStok <= 0) {
                    satir.classList.add(""is-disabled"");
                }
            });

            filtreUrunler();
        }

        function satisGonder(odemeTipi) {
            if (satisIsleniyor) {
                return;
            }

            if (sepet.length === 0) {
                durumMesajiGoster(""warning"", ""Sepet boş."");
                return;
            }

            if (!confirm(`Satışı ${odemeTipi} olarak tamamlamak istiyor musunuz?`)) {
                return;
            }

            const kalemler = sepet.map(x => ({
                UrunId: x.id,
                Adet: x.adet,
                Fiyat: Number(x.fiyat),
                Toplam: Number(x.fiyat) * Number(x.adet)
            }));

            let printWindow = null;
            if (document.getElementById(""fisYazdir"").checked) {
                printWindow = window.open(""about:blank"", ""_blank"");
                if (printWindow) {
                    printWindow.document.write(""<title>Fiş hazırlanıyor</title><p style='font-family:Segoe UI;padding:18px'>Fiş hazırlanıyor...</p>"");
                }
            }

            odemeButonlariniAyarla(true);
            durumMesajiTemizle();

            // The relay rewrites href values, including its prefix and terminal credentials.
            const saleUrl = new URL(document.getElementById('saleRequestEndpoint').href);
            saleUrl.searchParams.set('odemeTipi', odemeTipi);
            if (cartQuoteId) saleUrl.searchParams.set('quoteId', cartQuoteId);
            fetch(saleUrl.toString(), {
                method: ""POST"",
                headers: { ""Content-Type"": ""application/json"" },
                body: JSON.stringify(kalemler)
            })
                .then(response => {
                    if (!response.ok) {
                        throw new Error(""Satış kaydedilirken beklenmeyen bir hata oluştu."");
                    }

                    return response.json();
                })
                .then(data => {
                    if (!data.basarili) {
                        throw new Error(data.mesaj || ""Satış kaydedilemedi."");
                    }

                    stoklariDusur(kalemler);
                    sepet = [];
                    sepetiGoster();

                    if (data.satisId) {
                        const fisUrl = `/Satis/Fis/${data.satisId}`;

                        if (printWindow) {
                            printWindow.location = fisUrl;
                        } else if (document.getElementById(""fisYazdir"").checked) {
                            window.open(fisUrl, ""_blank"");
                        }
                    } else if (printWindow) {
                        printWindow.close();
                    }

                    durumMesajiGoster(""success"", document.getElementById(""fisYazdir"").checked
                        ? ""Satış tamamlandı. Fiş yazdırma penceresi açıldı.""
                        : ""Satış başarıyla tamamlandı."");

                    document.getElementById(""urunAra"").value = """";
                    filtreUrunler();
                    document.getElementById(""urunAra"").focus();
                })
                .catch(error => {
                    if (printWindow) {
                        printWindow.close();
                    }

                    durumMesajiGoster(""danger"", error.message || ""Satış sırasında bir hata oluştu."");
                })
                .finally(() => {
                    odemeButonlariniAyarla(false);
                });
        }

        document.addEventListener(""DOMContentLoaded"", function () {
            document.querySelectorAll("".urunSatir"").forEach(satir => {
                satir.addEventListener(""click"", function () {
                    const stok = parseInt(this.dataset.stok || ""0"", 10);
                    if (stok <= 0) {
                        return;
                    }

                    const id = Number(this.dataset.id);
                    const ad = this.dataset.ad;
                    const fiyat = parseFloat(this.dataset.fiyat);
                    sepeteEkle(id, ad, fiyat);
                });
            });

            document.getElementById(""urunAra"").addEventListener(""input"", filtreUrunler);

            document.getElementById(""urunAra"").addEventListener(""keypress"", function (event) {
                if (event.key !== ""Enter"") {
                    return;
                }

                event.preventDefault();

                const aranan = normalizeText(this.value);
                if (!aranan) {
                    return;
                }

                const satir = Array.from(document.querySelectorAll("".urunSatir"")).find(item => {
                    const stok = parseInt(item.dataset.stok || ""0"", 10);
                    return stok > 0 && (normalizeText(item.dataset.barkod) === aranan || item.dataset.id === aranan);
                });

                if (satir) {
                    satir.click();
                    this.value = """";
                    filtreUrunler();
                }
            });

            document.getElementById(""nakitBtn"").addEventListener(""click"", function () {
                satisGonder(""Nakit"");
            });

            document.getElementById(""kartBtn"").addEventListener(""click"", function () {
                satisGonder(""Kart"");
            });

            document.getElementById(""temizleBtn"").addEventListener(""click"", function () {
                if (sepet.length === 0) {
                    return;
                }

                if (!confirm(""Sepeti temizlemek istiyor musunuz?"")) {
                    return;
                }

                sepet = [];
                durumMesajiTemizle();
                sepetiGoster();
            });

            document.addEventListener(""keydown"", function (event) {
                if (event.key === ""Escape"") {
                    sepet = [];
                    durumMesajiTemizle();
                    sepetiGoster();
                }

                if (event.key === ""F2"") {
                    event.preventDefault();
                    satisGonder(""Nakit"");
                }

                if (event.key === ""F3"") {
                    event.preventDefault();
                    satisGonder(""Kart"");
                }
            });

            filtreUrunler();
            sepetiGoster();
            document.getElementById(""urunAra"").focus();
        });
    </script>
");
            }
            );
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// Injected by the Razor runtime when the page is activated; each injected property below
        /// is set before ExecuteAsync runs.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// Typed to the page model List&lt;Urun&gt;. The page only uses it for Html.Raw on the
        /// hidden attribute buffer.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<List<Urun>> Html { get; private set; } = default!;
        #nullable disable
        /// <summary>
        /// One runner per page instance executes the helpers attached to each element in turn.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        /// <summary>
        /// Static attribute values are shared by every render of this page. Their values are fixed
        /// strings, so nothing per request changes them.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("rel", new global::Microsoft.AspNetCore.Html.HtmlString("stylesheet"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// The tilde path is resolved against the application base, and LinkTagHelper adds the
        /// version query string to it.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("href", "~/css/market-rates.css", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// This id is the handle satisGonder uses to read the sale endpoint, so renaming it breaks
        /// the sale request.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("saleRequestEndpoint"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_3 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-controller", "Satis", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Controller and action names that AnchorTagHelper turns into the href the sale is posted
        /// to.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_4 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-action", "SatisKaydet", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);

    }
}
#pragma warning restore 1591

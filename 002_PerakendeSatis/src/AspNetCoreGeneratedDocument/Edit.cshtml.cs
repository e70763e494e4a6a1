/*
 * Renders the edit form for one Servis record as HTML, with page styles, a posting form bound to
 * the model, a nine-dot unlock-pattern picker and an inline script that drives it. ExecuteAsync
 * writes the markup from top to bottom, with the model's current values in the fields, and posts
 * it back to the Edit action. The inline script comes after the form, so its element lookups find
 * the pattern dots, the hidden pattern field, the cari dropdown and the customer fields already in
 * the page. Two pieces of browser state come from the model: the saved pattern and the selected
 * cari. The script restores both on load, then updates the hidden fields and the visibility of the
 * customer fields as the user draws a pattern or changes the cari.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\_ViewImports.cshtml"
using PerakendeSatis;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\_ViewImports.cshtml"
using PerakendeSatis.Models;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
    /// <summary>
    /// The Identifier metadata ties this class to the /Views/Servis/Edit.cshtml view path, and the
    /// view engine looks the class up by that path.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Servis/Edit.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Servis_Edit : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<PerakendeSatis.Models.Servis>
    {
        #pragma warning disable 1998
        /// <summary>
        /// The writes happen in page order, and the order matters: the form's controls must already
        /// be written before the closing script runs, because the script queries them by id and
        /// class as soon as it loads.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\n");
#nullable restore
#line 5 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
  
    ViewData["Title"] = "Servis Duzenle";
    // When ViewBag.Cariler is missing or is not a List<SelectListItem>, the as cast yields null
    // and an empty list is used instead. The dropdown then renders only its "Musteri" option label
    // rather than failing.
    var cariler = ViewBag.Cariler as List<SelectListItem> ?? new List<SelectListItem>();

#line default
#line hidden
#nullable disable
            // The two-column grid falls back to one column at widths of 991.98px and below. The
            // pattern grid is 156px wide with three columns and 14px gaps, so each cell is (156 -
            // 2*14) / 3, about 42.7px, which holds a 34px dot. A dot with the start class is shown
            // red and marks where a pattern begins, while active dots are shown blue.
            WriteLiteral(@"
<style>
    .servis-create-shell {
        display: flex;
        flex-direction: column;
        gap: 1.5rem;
    }

    .servis-create-card {
        background: rgba(255, 255, 255, 0.92);
        border: 1px solid rgba(219, 231, 228, 0.9);
        border-radius: 26px;
        box-shadow: var(--shadow-card);
        padding: 1.5rem;
    }

    .servis-create-grid {
        display: grid;
        gap: 1.25rem;
        grid-template-columns: minmax(0, 1fr) minmax(320px, 0.95fr);
    }

    .servis-create-column {
        display: flex;
        flex-direction: column;
        gap: 1rem;
    }

    .servis-create-card .form-label {
        margin-bottom: 0.4rem;
    }

    .servis-create-card textarea.form-control {
        min-height: 164px;
        resize: vertical;
    }

    .pattern-panel {
        background: rgba(248, 250, 252, 0.88);
        border: 1px solid rgba(203, 213, 225, 0.85);
        border-radius: 20px;
        padding: 1rem;
    }

    .pattern-grid {
        width: 156px;
        display: grid;
        grid-template-columns: repeat(3, 1fr);
        gap: 14px;
        margin-top: 0.65rem;
    }

    .dot {
        width: 34px;
        height: 34px;
        border-radius: 50%;
        background: #e5e7eb;
        border: 2px solid #9ca3af;
        cursor: pointer;
        transition: transform 0.15s ease, background-color 0.15s ease, border-color 0.15s ease;
    }

    .dot:hover {
        transform: scale(1.04);
    }

    .dot.start {
        background: #ef4444;
        border-color: #dc2626;
    }

    .dot.active {
        background: #2563eb;
        border-color: #1d4ed8;
    }

    .servis-action-row {
        display: flex;
        flex-wrap: wrap;
        gap: 0.75rem;
        justify-content: flex-end;
    }

    @media (max-width: 991.98px) {
        .servis-create-grid {
            grid-template-columns: 1fr;
        }
    }
</style>

<div class=""servis-create-shell"">
    <div class=""page-hero"">
        <div class=""d-flex flex-column flex-lg-row justify-content-between gap-3 align-items-lg-end"">
            <div>
                <div class=""page-kicker"">Teknik Servis</div>
                <h1 class=""page-title mb-2"">Servis Kaydi Duzenle</h1>
                <p class=""page-subtitle mb-0"">
                    Mevcut servis kaydini guncelleyip kaydettiginizde teslim edilmis kayit yeniden kilitlenir.
                </p>
            </div>
            <a href=""");
#nullable restore
#line 133 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
       // With no controller given, Url.Action("Index") resolves against the current route's
       // controller, so the link leads to that controller's Index list.
       Write(Url.Action("Index"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\" class=\"btn btn-outline-secondary btn-lg\">\n                <i class=\"bi bi-list-ul\"></i>\n                Servis Listesi\n            </a>\n        </div>\n    </div>\n\n");
#nullable restore
#line 137 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
    // The using block makes disposal of the form write the closing form tag. Every control written
    // before the matching brace is therefore inside this POST form, which targets the Edit action
    // of the Servis controller.
    using (Html.BeginForm("Edit", "Servis", FormMethod.Post, new { @class = "servis-create-card" }))
    {
        

#line default
#line hidden
#nullable disable
#nullable restore
#line 139 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
   // Writes a hidden field holding the antiforgery token, so that it is posted together with the
   // other fields.
   Write(Html.AntiForgeryToken());

#line default
#line hidden
#nullable disable
            WriteLiteral("\n        ");
#nullable restore
#line 140 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
   // Posts the record's Id back with the form. The Edit action needs it to know which existing
   // record the submitted values belong to.
   Write(Html.HiddenFor(m => m.Id, new { type = "hidden" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n\n        ");
#nullable restore
#line 142 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
   // Passing true leaves property-level errors out of the summary, so only model-wide errors
   // appear here; errors for each field show in that field's own validation message.
   Write(Html.ValidationSummary(true, "", new { @class = "text-danger mb-3" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n\n        <div class=\"servis-create-grid\">\n            <div class=\"servis-create-column\">\n                <div>\n                    ");
#nullable restore
#line 146 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
               Write(Html.LabelFor(m => m.CariId, "Cari Hesap (Opsiyonel)", new { @class = "form-label" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 147 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
               // The "Musteri" option label is rendered first with an empty value. The script
               // treats an empty value as "no cari" and shows the manual name and phone fields.
               // The explicit id of CariId is the id that script looks up. When a cari is chosen,
               // the script splits the option text on " - ": the first part becomes the name and
               // the rest, rejoined, becomes the phone. For example, "A - 0555 - 12" gives the
               // name "A" and the phone "0555 - 12".
               Write(Html.DropDownListFor(m => m.CariId, cariler, "Musteri", new { @class = "form-select", id = "CariId" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 149 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
               Write(Html.ValidationMessageFor(m => m.CariId, null, new { @class = "text-danger" }));

#line default
#line hidden
#nullable disable
            // The cariSecildiBilgi notice and the two manual-customer-field wrappers are what the
            // script shows or hides, by toggling d-none, depending on whether a cari is selected.
            WriteLiteral("\n                    <div class=\"form-text\">Cari secilirse servis kaydi o cari hesabina baglanir.</div>\n                </div>\n\n                <div id=\"cariSecildiBilgi\" class=\"alert alert-info d-none mb-0\">\n                    Cari secildi. Musteri adi ve telefon cari hesaptan otomatik alinacak.\n                </div>\n\n                <div class=\"manual-customer-field\">\n                    ");
#nullable restore
#line 156 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
               Write(Html.LabelFor(m => m.MusteriAd, "Musteri Adi", new { @class = "form-label" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 157 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
               // TextBoxFor gives this input the id MusteriAd. The script finds it by that id,
               // fills it from the selected cari's text and makes it required only when no cari is
               // selected.
               Write(Html.TextBoxFor(m => m.MusteriAd, new { @class = "form-control" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 158 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
               Write(Html.ValidationMessageFor(m => m.MusteriAd, null, new { @class = "text-danger" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                </div>\n\n                <div class=\"manual-customer-field\">\n                    ");
#nullable restore
#line 161 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
               Write(Html.LabelFor(m => m.Telefon, "Telefon", new { @class = "form-label" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 162 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
               // Rendered with the id Telefon, which the script uses to fill in or clear the phone
               // number alongside the name.
               Write(Html.TextBoxFor(m => m.Telefon, new { @class = "form-control" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                </div>\n\n                <div>\n                    ");
#nullable restore
#line 165 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
               Write(Html.LabelFor(m => m.Marka, "Marka", new { @class = "form-label" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 166 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
               Write(Html.TextBoxFor(m => m.Marka, new { @class = "form-control" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                </div>\n\n                <div>\n                    ");
#nullable restore
#line 169 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
               Write(Html.LabelFor(m => m.Model, "Model", new { @class = "form-label" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 170 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
               Write(Html.TextBoxFor(m => m.Model, new { @class = "form-control" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                </div>\n\n                <div>\n                    ");
#nullable restore
#line 173 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
               Write(Html.LabelFor(m => m.IMEI, "IMEI / Seri No", new { @class = "form-label" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 174 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
               // The browser limits the IMEI input to 15 characters, offers a numeric keypad and
               // blocks submission unless the value matches exactly 15 digits. For example,
               // "12345" is rejected, while a 15-digit string passes. An empty value is not
               // checked against the pattern, so the field may be left blank.
               Write(Html.TextBoxFor(m => m.IMEI, new
                {
                    @class = "form-control",
                    maxlength = "15",
                    inputmode = "numeric",
                    pattern = "[0-9]{15}"
                }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 181 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
               Write(Html.ValidationMessageFor(m => m.IMEI, null, new { @class = "text-danger" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                </div>\n            </div>\n\n            <div class=\"servis-create-column\">\n                <div>\n                    ");
#nullable restore
#line 186 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
               Write(Html.LabelFor(m => m.Ariza, "Ariza Aciklamasi", new { @class = "form-label" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 187 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
               Write(Html.TextAreaFor(m => m.Ariza, new { @class = "form-control", rows = "5" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                </div>\n\n                <div>\n                    ");
#nullable restore
#line 190 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
               Write(Html.LabelFor(m => m.Ucret, "Tahmini Ucret", new { @class = "form-label" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 191 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
               Write(Html.TextBoxFor(m => m.Ucret, new { @class = "form-control" }));

#line default
#line hidden
#nullable disable
            // The nine dots carry the data-id values 1 to 9 in reading order, with 1 to 3 in the
            // top row. The pattern stores these ids, not screen positions.
            WriteLiteral("\n                </div>\n\n                <div class=\"pattern-panel\">\n                    <label class=\"form-label mb-1\">Cihaz Desen Kilidi</label>\n                    <div class=\"form-text mb-2\">Desen veya yazili sifre opsiyoneldir. Ikisi de bos birakilabilir.</div>\n\n                    <div class=\"pattern-grid\">\n                        <div class=\"dot\" data-id=\"1\"></div>\n                        <div class=\"dot\" data-id=\"2\"></div>\n                        <div class=\"dot\" data-id=\"3\"></div>\n                        <div class=\"dot\" data-id=\"4\"></div>\n                        <div class=\"dot\" data-id=\"5\"></div>\n                        <div class=\"dot\" data-id=\"6\"></div>\n                        <div class=\"dot\" data-id=\"7\"></div>\n                        <div class=\"dot\" data-id=\"8\"></div>\n                        <div class=\"dot\" data-id=\"9\"></div>\n                    </div>\n\n                    ");
#nullable restore
#line 211 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
               // This hidden field holds the pattern as dot ids joined by "-", for example
               // "1-5-9". Its id, patternValue, is the id the script reads on load to redraw a
               // saved pattern and rewrites each time a dot is added or the pattern is cleared.
               // Its value is posted as CihazSifre.
               Write(Html.HiddenFor(m => m.CihazSifre, new { id = "patternValue" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 212 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
               Write(Html.ValidationMessageFor(m => m.CihazSifre, null, new { @class = "text-danger d-block mt-2" }));

#line default
#line hidden
#nullable disable
            // The button's type is button, so clicking Temizle only runs resetPattern and clears
            // the dots and the hidden value without submitting the form.
            WriteLiteral("\n\n                    <div class=\"mt-3\">\n                        <button type=\"button\" class=\"btn btn-sm btn-outline-secondary\" onclick=\"resetPattern()\">Temizle</button>\n                    </div>\n\n                    <div class=\"mt-3\">\n                        ");
#nullable restore
#line 217 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
                   Write(Html.LabelFor(m => m.CihazYaziSifre, "Desen yoksa sifre yaz", new { @class = "form-label" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                        ");
#nullable restore
#line 218 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
                   // A typed password field, separate from the drawn pattern. The form accepts
                   // either one, both or neither.
                   Write(Html.TextBoxFor(m => m.CihazYaziSifre, new { @class = "form-control" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    </div>\n                </div>\n            </div>\n        </div>\n\n        <div class=\"servis-action-row mt-4\">\n            <a href=\"");
#nullable restore
#line 224 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
       // Cancel is a plain link back to the list, so nothing is posted and the record stays
       // unchanged.
       Write(Url.Action("Index"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\" class=\"btn btn-outline-secondary\">\n                <i class=\"bi bi-x-circle\"></i>\n                Vazgec\n            </a>\n            <button type=\"submit\" class=\"btn btn-success\">\n                <i class=\"bi bi-check-circle\"></i>\n                Kaydet\n            </button>\n        </div>\n    ");
#nullable restore
#line 229 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
    }

#line default
#line hidden
#nullable disable
            WriteLiteral("\n</div>\n\n");
#nullable restore
#line 232 "C:\Users\zaldera-\source\repos\PerakendeSatis\Views\Servis\Edit.cshtml"
 // The _ValidationScriptsPartial partial is written here, before the inline script.
 await Html.RenderPartialAsync("_ValidationScriptsPartial"); 

#line default
#line hidden
#nullable disable
            // A mousedown on a dot resets the pattern, starts drawing and records that dot. A
            // mouseenter while drawing appends only ids not already present. A mouseup anywhere on
            // the document ends drawing, so releasing the button outside the grid still stops it.
            // For example, pressing 1 and then passing over 2, 5 and 2 again stores "1-2-5". On
            // load, renderExistingPattern splits the saved value, drops empty pieces, marks those
            // dots and flags the first one as the start. cariSeciminiUygula(false) keeps the saved
            // name and phone, while the change handler passes true to clear them.
            WriteLiteral(@"

<script>
    let pattern = [];
    let drawing = false;
    let dots = document.querySelectorAll("".dot"");

    function renderExistingPattern() {
        const value = document.getElementById(""patternValue"").value;
        if (!value) {
            return;
        }

        pattern = value.split(""-"").filter(Boolean);

        dots.forEach(dot => {
            const id = dot.dataset.id;
            if (pattern.includes(id)) {
                dot.classList.add(""active"");
            }
        });

        if (pattern.length > 0) {
            const firstDot = document.querySelector(`.dot[data-id=""${pattern[0]}""]`);
            if (firstDot) {
                firstDot.classList.add(""start"");
            }
        }
    }

    dots.forEach(dot => {
        dot.addEventListener(""mousedown"", function () {
            resetPattern();
            drawing = true;

            let id = this.dataset.id;
            pattern.push(id);
            this.classList.add(""start"");
            document.getElementById(""patternValue"").value = pattern.join(""-"");
        });

        dot.addEventListener(""mouseenter"", function () {
            if (!drawing) return;

            let id = this.dataset.id;

            if (!pattern.includes(id)) {
                pattern.push(id);
                this.classList.add(""active"");
                document.getElementById(""patternValue"").value = pattern.join(""-"");
            }
        });
    });

    document.addEventListener(""mouseup"", function () {
        drawing = false;
    });

    function resetPattern() {
        pattern = [];

        dots.forEach(d => {
            d.classList.remove(""active"");
            d.classList.remove(""start"");
        });

        document.getElementById(""patternValue"").value = """";
    }

    renderExistingPattern();

    function cariSeciminiUygula(temizle = true) {
        const cariSelect = document.getElementById(""CariId"");
        const bilgi = document.getElementById(""cariSecildiBilgi"");
        const musteriInput = document.getElementById(""MusteriAd"");
        const telefonInput = document.getElementById(""Telefon"");
        const manualFields = document.querySelectorAll("".manual-customer-field"");
        const cariSecildi = cariSelect && cariSelect.value;

        if (cariSecildi) {
            const seciliMetin = cariSelect.options[cariSelect.selectedIndex].text || """";
            const parcalar = seciliMetin.split("" - "");
            musteriInput.value = (parcalar[0] || """").trim();
            telefonInput.value = (parcalar.slice(1).join("" - "") || """").trim();
            musteriInput.required = false;
            manualFields.forEach(x => x.classList.add(""d-none""));
            bilgi.classList.remove(""d-none"");
            return;
        }

        musteriInput.required = true;
        if (temizle) {
            musteriInput.value = """";
            telefonInput.value = """";
        }
        manualFields.forEach(x => x.classList.remove(""d-none""));
        bilgi.classList.add(""d-none"");
    }

    document.getElementById(""CariId"").addEventListener(""change"", function () {
        cariSeciminiUygula(true);
    });
    cariSeciminiUygula(false);
</script>
");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Properties marked RazorInject are filled from the request's services when the page is
        /// activated, before ExecuteAsync runs. Url and the strongly typed Html helper are
        /// therefore set by the time the body uses them.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<PerakendeSatis.Models.Servis> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591

#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.Localization;
    using Microsoft.AspNetCore.Antiforgery;
    using PerakendeSatis.Models;

    #line default
    #line hidden
    #nullable restore
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Home/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Home_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            ViewData["Title"] = "Ana Sayfa";
            
            #line 5 "D:\projeler\PerakendeSatis\PerakendeSatis\Views\Home\Index.cshtml"
 
    string firma = !string.IsNullOrWhiteSpace(ViewBag.Firma as string)
        ? (string)ViewBag.Firma
        : "Perakende Satış";
    var cihazlar = ViewBag.Cihazlar as List<PerakendeSatis.Models.CihazUrun> ?? new List<PerakendeSatis.Models.CihazUrun>();

#line default
#line hidden
#nullable restore
            WriteLiteral(@"
<div class=""page-hero home-hero mb-4"">
    <div class=""row g-4 align-items-center"">
        <div class=""col-lg-7"">
            <div class=""page-kicker"">Kontrol Paneli</div>
            <h1 class=""page-title"" id=""typing""></h1>
            <p class=""page-subtitle mb-4"">
                ");
#nullable restore
#line 15 "D:\projeler\PerakendeSatis\PerakendeSatis\Views\Home\Index.cshtml"
           Write(firma);

#line default
#line hidden
#nullable restore
            WriteLiteral(@" için satış, stok, servis ve gider operasyonlarını daha hızlı yönetin.
                Günlük akışa doğrudan buradan başlayabilirsiniz.
            </p>

            <div class=""d-flex flex-wrap gap-3"">
                <a href=""/Satis/Index"" class=""btn btn-success btn-lg hero-btn"">
                    <i class=""bi bi-cart-check""></i>
                    Satış Yap
                </a>
                <a href=""/CihazUrun"" class=""btn btn-primary btn-lg hero-btn"">
                    <i class=""bi bi-phone""></i>
                    Cihazları Yönet
                </a>
                <a href=""/Servis/Create"" class=""btn btn-primary btn-lg hero-btn"">
                    <i class=""bi bi-tools""></i>
                    Servis Kaydı Al
                </a>
                <a href=""/Urun/Index"" class=""btn btn-outline-secondary btn-lg hero-btn"">
                    <i class=""bi bi-box-seam""></i>
                    Ürünleri Yönet
                </a>
            </div>
        </div>

        <div class=""col-lg-5"">
            <div class=""home-highlight"">
                <div class=""highlight-row"">
                    <span>Firma</span>
                    <strong>");
#nullable restore
#line 48 "D:\projeler\PerakendeSatis\PerakendeSatis\Views\Home\Index.cshtml"
                       Write(firma);

#line default
#line hidden
#nullable restore
            WriteLiteral(@"</strong>
                </div>
                <div class=""highlight-row"">
                    <span>Bugün</span>
                    <strong>");
#nullable restore
#line 52 "D:\projeler\PerakendeSatis\PerakendeSatis\Views\Home\Index.cshtml"
                       Write(DateTime.Now.ToString("dd MMMM yyyy"));

#line default
#line hidden
#nullable restore
            WriteLiteral(@"</strong>
                </div>
                <div class=""highlight-row"">
                    <span>Durum</span>
                    <strong>Sistem kullanıma hazır</strong>
                </div>
            </div>
        </div>
    </div>
</div>

<div class=""stats-grid mb-4"">
    <div class=""stat-card section-card"">
        <span class=""label"">Bugün Ciro</span>
        <div class=""value text-success"">₺ ");
#nullable restore
#line 65 "D:\projeler\PerakendeSatis\PerakendeSatis\Views\Home\Index.cshtml"
                                   Write(ViewBag.Ciro);

#line default
#line hidden
#nullable restore
            WriteLiteral("</div>\r\n    </div>\r\n    <div class=\"stat-card section-card\">\r\n        <span class=\"label\">Bugün Satış</span>\r\n        <div class=\"value\" style=\"color:#1d4ed8;\">");
#nullable restore
#line 68 "D:\projeler\PerakendeSatis\PerakendeSatis\Views\Home\Index.cshtml"
                                                         Write(ViewBag.Satis);

#line default
#line hidden
#nullable restore
            WriteLiteral("</div>\r\n    </div>\r\n    <div class=\"stat-card section-card\">\r\n        <span class=\"label\">Toplam Ürün</span>\r\n        <div class=\"value\" style=\"color:#be123c;\">");
#nullable restore
#line 71 "D:\projeler\PerakendeSatis\PerakendeSatis\Views\Home\Index.cshtml"
                                                           Write(ViewBag.Urun);

#line default
#line hidden
#nullable restore
            WriteLiteral("</div>\r\n    </div>\r\n    <div class=\"stat-card section-card\">\r\n        <span class=\"label\">Kritik Stok</span>\r\n        <div class=\"value\" style=\"color:#b45309;\">");
#nullable restore
#line 74 "D:\projeler\PerakendeSatis\PerakendeSatis\Views\Home\Index.cshtml"
                                                           Write(ViewBag.Kritik);

#line default
#line hidden
#nullable restore
            WriteLiteral(@"</div>
    </div>
</div>

<div class=""quick-links-grid"">
    <a href=""/CihazUrun"" class=""quick-link-card"">
        <i class=""bi bi-phone""></i>
        <strong>Cihaz Ürünleri</strong>
        <span>Cihaz kartlarını, IMEI bazlı stokları ve satışa uygun ürünleri yönetin.</span>
    </a>

    <a href=""/CihazUrun/Create"" class=""quick-link-card"">
        <i class=""bi bi-plus-square""></i>
        <strong>Yeni Cihaz Ekle</strong>
        <span>Yeni cihaz ürün kartı açın ve stok girişine hızlıca başlayın.</span>
    </a>

    <a href=""/Satis/Liste"" class=""quick-link-card"">
        <i class=""bi bi-receipt-cutoff""></i>
        <strong>Satış Geçmişi</strong>
        <span>Geçmiş satışları inceleyin, fişi yeniden yazdırın ve iptal işlemlerini yönetin.</span>
    </a>

    <a href=""/Urun/Index"" class=""quick-link-card"">
        <i class=""bi bi-boxes""></i>
        <strong>Stok Yönetimi</strong>
        <span>Ürün kartlarını, stok seviyelerini ve giriş hareketlerini tek yerden takip edin.</span>
    </a>
");
            WriteLiteral(@"
    <a href=""/Servis/Index"" class=""quick-link-card"">
        <i class=""bi bi-wrench-adjustable-circle""></i>
        <strong>Servis Kayıtları</strong>
        <span>Bekleyen servisleri izleyin, durum değiştirin ve servis fişini yazdırın.</span>
    </a>

    <a href=""/Gider/Index"" class=""quick-link-card"">
        <i class=""bi bi-wallet2""></i>
        <strong>Gider Takibi</strong>
        <span>Günlük giderleri görüntüleyin ve işletme maliyetlerini düzenli tutun.</span>
    </a>
</div>

<div class=""table-shell mt-4"">
    <div class=""table-toolbar"">
        <div>
            <h4 class=""mb-1"">Cihaz Bölümü</h4>
            <div class=""meta"">Aktif ve stokta olan cihazlardan kısa liste</div>
        </div>
        <div class=""d-flex gap-2 flex-wrap"">
            <a href=""/CihazUrun"" class=""btn btn-outline-primary btn-sm"">Cihaz Ürünleri</a>
            <a href=""/CihazUrun/Create"" class=""btn btn-success btn-sm"">Yeni Cihaz Ekle</a>
        </div>
    </div>

    <div class=""table-responsive"">
        <table class=""table table-hover align-middle mb-0"">
            <thead>
                <tr>
                    <th>Ürün</th>
                    <th>Marka / Model</th>
                    <th>Kategori</th>
                    <th class=""text-center"">Stokta</th>
                    <th class=""text-end"">Satış Fiyatı</th>
                    <th class=""text-end"">İşlem</th>
                </tr>
            </thead>
            <tbody>
");
#nullable restore
#line 137 "D:\projeler\PerakendeSatis\PerakendeSatis\Views\Home\Index.cshtml"
                 if (cihazlar.Count == 0)
                {

#line default
#line hidden
#nullable restore
            WriteLiteral(@"                    <tr>
                        <td colspan=""6"" class=""app-empty"">Aktif ve stokta cihaz ürünü bulunmuyor.</td>
                    </tr>
");
#nullable restore
#line 141 "D:\projeler\PerakendeSatis\PerakendeSatis\Views\Home\Index.cshtml"
                }
                else
                {
                    foreach (var cihaz in cihazlar)
                    {
                        var stokSayisi = cihaz.Stoklar.Count(x => x.StokDurumu == PerakendeSatis.Models.CihazStokDurumu.Stokta);

#line default
#line hidden
#nullable restore
            WriteLiteral("                        <tr>\r\n                            <td class=\"fw-semibold\">");
#nullable restore
#line 147 "D:\projeler\PerakendeSatis\PerakendeSatis\Views\Home\Index.cshtml"
                                                Write(cihaz.UrunAdi);

#line default
#line hidden
#nullable restore
            WriteLiteral("</td>\r\n                            <td>");
#nullable restore
#line 148 "D:\projeler\PerakendeSatis\PerakendeSatis\Views\Home\Index.cshtml"
                           Write(cihaz.Marka);

#line default
#line hidden
#nullable restore
            WriteLiteral(" ");
#nullable restore
#line 148 "D:\projeler\PerakendeSatis\PerakendeSatis\Views\Home\Index.cshtml"
                                        Write(cihaz.Model);

#line default
#line hidden
#nullable restore
            WriteLiteral("</td>\r\n                            <td>");
#nullable restore
#line 149 "D:\projeler\PerakendeSatis\PerakendeSatis\Views\Home\Index.cshtml"
                           Write(cihaz.Kategori.GetDisplayName());

#line default
#line hidden
#nullable restore
            WriteLiteral(@"</td>
                            <td class=""text-center"">
                                <span class=""badge bg-success-subtle text-success border border-success-subtle px-3 py-2"">");
#nullable restore
#line 151 "D:\projeler\PerakendeSatis\PerakendeSatis\Views\Home\Index.cshtml"
                                                                                                                   Write(stokSayisi);

#line default
#line hidden
#nullable restore
            WriteLiteral(" adet</span>\r\n                            </td>\r\n                            <td class=\"text-end fw-semibold\">");
#nullable restore
#line 153 "D:\projeler\PerakendeSatis\PerakendeSatis\Views\Home\Index.cshtml"
                                                        Write(cihaz.SatisFiyati.ToString("N2"));

#line default
#line hidden
#nullable restore
            WriteLiteral(" TL</td>\r\n                            <td class=\"text-end\">\r\n                                <a");
            BeginWriteAttribute("href", " href=\"", 6570, "\"", 6606, 2);
            WriteAttributeValue("", 6577, "/CihazUrun/SatisYap/", 6577, 20, true);
#nullable restore
#line 155 "D:\projeler\PerakendeSatis\PerakendeSatis\Views\Home\Index.cshtml"
WriteAttributeValue("", 6597, cihaz.Id, 6597, 9, false);

#line default
#line hidden
#nullable restore
            EndWriteAttribute();
            WriteLiteral(" class=\"btn btn-success btn-sm\">\r\n                                    <i class=\"bi bi-cart-check\"></i>\r\n                                    Satış Yap\r\n                                </a>\r\n                            </td>\r\n                        </tr>\r\n");
#nullable restore
#line 160 "D:\projeler\PerakendeSatis\PerakendeSatis\Views\Home\Index.cshtml"
                    }
                }

#line default
#line hidden
#nullable restore
            WriteLiteral(@"            </tbody>
        </table>
    </div>
</div>
<style>
    .home-hero {
        background:
            radial-gradient(circle at top left, rgba(29, 78, 216, 0.14), transparent 34%),
            linear-gradient(135deg, rgba(255, 255, 255, 0.96), rgba(241, 248, 248, 0.92));
    }

    .hero-btn {
        font-size: 0.95rem;
        min-width: 160px;
        padding: 0.75rem 1rem;
    }

    .hero-btn i {
        font-size: 0.95rem;
        margin-right: 0.4rem;
    }

    .home-highlight {
        background: rgba(15, 23, 42, 0.94);
        border-radius: 24px;
        box-shadow: 0 18px 35px rgba(15, 23, 42, 0.18);
        color: #e2e8f0;
        padding: 1.4rem;
    }

    .highlight-row {
        align-items: center;
        display: flex;
        justify-content: space-between;
        gap: 1rem;
        padding: 0.8rem 0;
    }

    .highlight-row + .highlight-row {
        border-top: 1px solid rgba(148, 163, 184, 0.22);
    }

    .highlight-row span {
        color:");
            WriteLiteral(" #94a3b8;\r\n    }\r\n\r\n    .highlight-row strong {\r\n        color: #f8fafc;\r\n        text-align: right;\r\n    }\r\n\r\n    .quick-links-grid {\r\n        display: grid;\r\n        gap: 0.85rem;\r\n        grid-template-columns: repeat(auto-fit, minmax(180px, 1fr));\r\n    }\r\n\r\n    .quick-link-card {\r\n        border-radius: 18px;\r\n        min-height: 122px;\r\n        padding: 0.85rem 0.85rem 0.8rem;\r\n    }\r\n\r\n    .quick-link-card i {\r\n        font-size: 0.92rem;\r\n        height: 38px;\r\n        margin-bottom: 0.55rem;\r\n        width: 38px;\r\n    }\r\n\r\n    .quick-link-card strong {\r\n        font-size: 0.95rem;\r\n        margin-bottom: 0.3rem;\r\n    }\r\n\r\n    .quick-link-card span {\r\n        font-size: 0.84rem;\r\n        line-height: 1.35;\r\n    }\r\n</style>\r\n\r\n");
            DefineSection("Scripts", async() => {
                WriteLiteral(@"
    <script>
        const text = ");
#nullable restore
#line 268 "D:\projeler\PerakendeSatis\PerakendeSatis\Views\Home\Index.cshtml"
                Write(Html.Raw(System.Text.Json.JsonSerializer.Serialize(firma)));

#line default
#line hidden
#nullable restore
                WriteLiteral(@";
        let index = 0;

        function typing() {
            if (index < text.length) {
                document.getElementById(""typing"").innerHTML += text.charAt(index);
                index++;
                setTimeout(typing, 70);
            }
        }

        typing();
    </script>
");
            }
            );
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591

/*
 * Declares a product view and a spec view over two tables. The SqlSugar attributes describe the
 * table schema, while the Dataview attributes drive the dataview mapper's columns, export titles,
 * sort marker and the product-to-specs child relation.
 */
using CALNELIA.AppCore.Dataview;
using CALNELIA.AppCore.Dataview.Attributes;
using SqlSugar;

namespace CALNELIA.AppCore.Example.Dataviews;

/// <summary>
/// 商品视图，带规格子视图
/// </summary>
[SugarTable("example_product")]
[Dataview("example_product", Desc = "商品")]
public class ProductDv : BaseDataview
{
    /// <summary>
    /// Marked for export, so this view's export list is only the explicitly marked columns, Name
    /// and Price.
    /// </summary>
    [SugarColumn(ColumnName = "name", Length = 100)]
    [DVColumn("name", ValueUnique = true)]
    [MarkExportColumn("名称")]
    public string Name { get; set; }

    [SugarColumn(ColumnName = "price")]
    [DVColumn("price")]
    [MarkExportColumn("价格")]
    public decimal Price { get; set; }

    /// <summary>
    /// Carries the sort marker but no export title, so exports leave it out.
    /// </summary>
    [SugarColumn(ColumnName = "sort")]
    [DVColumn("sort")]
    [MarkSort]
    public int Sort { get; set; }

    /// <summary>
    /// Not a table column. It is loaded as a list by matching each spec's ProductId against the
    /// product's Id, which is the mapper's default main field, and it is flagged for cascade
    /// delete.
    /// </summary>
    [SugarColumn(IsIgnore = true)]
    [SubDataview(ForeignDvFieldName = "ProductId", CascadeDelete = true)]
    public List<ProductSpecDv> Specs { get; set; }
}

/// <summary>
/// 商品规格视图
/// </summary>
[SugarTable("example_product_spec")]
[Dataview("example_product_spec", Desc = "商品规格")]
public class ProductSpecDv : BaseDataview
{
    [SugarColumn(ColumnName = "product_id")]
    [DVColumn("product_id")]
    public long ProductId { get; set; }

    [SugarColumn(ColumnName = "spec", Length = 100)]
    [DVColumn("spec")]
    public string Spec { get; set; }
}

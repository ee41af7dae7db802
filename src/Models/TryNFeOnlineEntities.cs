/*
 * Maps the entity classes and the ASP.NET Identity users onto one EF6 context over SQLite. Each
 * table name is taken unpluralized from its class name. A static constructor runs once per process
 * before first use: it turns off database initialization and registers a TruncateTime SQL function
 * so LINQ date truncation can run inside SQLite. Two stock queries bypass LINQ and run raw SQL
 * over an estoque table that has no entity here, binding rows onto result classes by column name.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.SQLite;
using Microsoft.AspNet.Identity.EntityFramework;

namespace RalvaRa.Models
{
    /// <summary>
    /// The one context of the service, over the database named by the connection string
    /// TryNFeOnlineEntities. The schema is shipped (App_Data/schema.sql): EF neither creates nor checks it.
    /// </summary>
    public class TryNFeOnlineEntities : DbContext
    {
        static TryNFeOnlineEntities()
        {
            // With a null initializer, a mismatch between these classes and the shipped tables
            // shows up only when a query or save fails.
            Database.SetInitializer<TryNFeOnlineEntities>(null);
            // SQLite binds registered functions to connections as they open. Registering here,
            // before any context opens a connection, makes TruncateTime available to every query.
            SQLiteFunction.RegisterFunction(typeof(TruncateTime));
        }

        /// <summary>
        /// The "name=" form makes EF require a connection string with that name in the
        /// configuration file. EF throws if it is missing instead of choosing a database by
        /// convention.
        /// </summary>
        public TryNFeOnlineEntities() : base("name=TryNFeOnlineEntities") { }

        public virtual DbSet<configuracoes> configuracoes { get; set; }
        public virtual DbSet<parceiro> parceiro { get; set; }
        public virtual DbSet<cidade> cidade { get; set; }
        public virtual DbSet<produto> produto { get; set; }
        public virtual DbSet<ProdutoClassificacao> ProdutoClassificacao { get; set; }
        public virtual DbSet<ProdutoPreco> ProdutoPreco { get; set; }
        public virtual DbSet<notafiscal> notafiscal { get; set; }
        public virtual DbSet<ObservacoesPreDefinidas> ObservacoesPreDefinidas { get; set; }
        public virtual DbSet<CondicaoPagamento> CondicaoPagamento { get; set; }
        public virtual DbSet<FormaPagamento> FormaPagamento { get; set; }
        public virtual DbSet<ProdutoComplemento> ProdutoComplemento { get; set; }
        public virtual DbSet<ProdutoObservacao> ProdutoObservacao { get; set; }
        public virtual DbSet<produtoUnidade> produtoUnidade { get; set; }
        public virtual DbSet<produtoGrupo> produtoGrupo { get; set; }
        public virtual DbSet<RegistrosRemovidos> RegistrosRemovidos { get; set; }
        public virtual DbSet<Servico> Servico { get; set; }
        public virtual DbSet<operacao> operacao { get; set; }
        public virtual DbSet<OrdemServico> OrdemServico { get; set; }
        public virtual DbSet<OrdemServicoProduto> OrdemServicoProduto { get; set; }
        public virtual DbSet<OrdemServicoServico> OrdemServicoServico { get; set; }
        public virtual DbSet<pedido> pedido { get; set; }
        public virtual DbSet<pedidoStatus> pedidoStatus { get; set; }
        public virtual DbSet<pedidoProduto> pedidoProduto { get; set; }
        public virtual DbSet<PedidoProdutoObservacao> PedidoProdutoObservacao { get; set; }
        public virtual DbSet<PedidoProdutoComplemento> PedidoProdutoComplemento { get; set; }
        public virtual DbSet<PedidoProdutoPizzaSabores> PedidoProdutoPizzaSabores { get; set; }
        public virtual DbSet<PedidoProdutoPizzaSaborObservacao> PedidoProdutoPizzaSaborObservacao { get; set; }
        public virtual DbSet<PedidoProdutoPizzaSaborComplemento> PedidoProdutoPizzaSaborComplemento { get; set; }
        /// <summary>
        /// Identity users live in this same context, and the UserStore built over it reads and
        /// writes them through this set.
        /// </summary>
        public virtual DbSet<IdentityUser> Users { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Keeps each table name equal to its class name. By default EF would map produto to a
            // table named produtos.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            // Without this line, the rule above would map IdentityUser to a table named
            // IdentityUser.
            modelBuilder.Entity<IdentityUser>().ToTable("AspNetUsers");
            modelBuilder.Entity<produto>().HasMany(p => p.ProdutoClassificacao).WithRequired(c => c.produto).HasForeignKey(c => c.idProduto);
            // HasOptional with WithRequired makes the dependent's own id its foreign key to
            // notafiscal.id. This gives zero or one nfDestinatario and NFTotal row per invoice.
            modelBuilder.Entity<notafiscal>().HasOptional(n => n.nfDestinatario).WithRequired();
            modelBuilder.Entity<notafiscal>().HasOptional(n => n.NFTotal).WithRequired();
            // WithRequired() with no argument configures a required relationship with no
            // navigation back. The child classes expose only the key column.
            modelBuilder.Entity<notafiscal>().HasMany(n => n.NFProduto).WithRequired().HasForeignKey(p => p.idNotaFiscal);
            modelBuilder.Entity<ProdutoComplemento>().HasMany(c => c.ProdutoComplementoGrupo).WithRequired().HasForeignKey(g => g.idProdutoComplemento);
            modelBuilder.Entity<ProdutoObservacao>().HasMany(o => o.ProdutoObservacaoGrupo).WithRequired().HasForeignKey(g => g.idProdutoObservacao);
            // HasOptional accepts a null idParceiro. WithMany() with no argument leaves parceiro
            // without a collection of orders.
            modelBuilder.Entity<OrdemServico>().HasOptional(o => o.parceiro).WithMany().HasForeignKey(o => o.idParceiro);
            modelBuilder.Entity<OrdemServico>().HasMany(o => o.OrdemServicoProduto).WithRequired(p => p.OrdemServico).HasForeignKey(p => p.idOrdemServico);
            modelBuilder.Entity<OrdemServico>().HasMany(o => o.OrdemServicoServico).WithRequired(s => s.OrdemServico).HasForeignKey(s => s.idOrdemServico);
            modelBuilder.Entity<OrdemServicoProduto>().HasOptional(p => p.ProdutoClassificacao).WithMany().HasForeignKey(p => p.idProdutoClassificacao);
            modelBuilder.Entity<pedido>().HasOptional(p => p.parceiro).WithMany().HasForeignKey(p => p.idParceiro);
            modelBuilder.Entity<pedido>().HasMany(p => p.pedidoProduto).WithRequired(i => i.pedido).HasForeignKey(i => i.idPedido);
            // HasRequired rejects a status row whose idPedido names no order.
            modelBuilder.Entity<pedidoStatus>().HasRequired(s => s.pedido).WithMany().HasForeignKey(s => s.idPedido);
            modelBuilder.Entity<pedidoProduto>().HasMany(i => i.PedidoProdutoObservacao).WithRequired().HasForeignKey(o => o.idPedidoProduto);
            modelBuilder.Entity<pedidoProduto>().HasMany(i => i.PedidoProdutoComplemento).WithRequired().HasForeignKey(c => c.idPedidoProduto);
            modelBuilder.Entity<pedidoProduto>().HasMany(i => i.PedidoProdutoPizzaSabores).WithRequired().HasForeignKey(s => s.idPedidoProduto);
            modelBuilder.Entity<PedidoProdutoPizzaSabores>().HasMany(s => s.PedidoProdutoPizzaSaborObservacao).WithRequired().HasForeignKey(o => o.idPedidoProdutoPizzaSabor);
            modelBuilder.Entity<PedidoProdutoPizzaSabores>().HasMany(s => s.PedidoProdutoPizzaSaborComplemento).WithRequired().HasForeignKey(c => c.idPedidoProdutoPizzaSabor);
        }

        // Stock of each product (idProdutoClassificacao null) and variant of a branch and stock
        // account at a date: the sum of the stock movements up to that date.
        public virtual IEnumerable<EstoqueProdutos_Result> EstoqueProdutos(DateTime? data, int? idFilial, int? idProduto, int? idProdutoClassificacao, int? idContaEstoque, int? idGrupo, bool? idnSomenteComEstoque, bool? idnIncluirClassificacoes, int? idMarca)
        {
            // Groups by product and variant, so each pair yields one row. For example, movements
            // of 5 and -2 for the same pair up to data give qtd 3. A null data, idFilial or
            // idContaEstoque makes its comparison null in SQL, so no rows come back. The query is
            // deferred: it runs each time the result is enumerated, and this context must still be
            // undisposed then.
            return Database.SqlQuery<EstoqueProdutos_Result>(
                "SELECT idProduto, idProdutoClassificacao, SUM(qtd) AS qtd FROM estoque " +
                "WHERE dataMovimento <= @p0 AND idFilial = @p1 AND idContaEstoque = @p2 " +
                "GROUP BY idProduto, idProdutoClassificacao",
                new SQLiteParameter("@p0", data), new SQLiteParameter("@p1", idFilial), new SQLiteParameter("@p2", idContaEstoque));
        }

        // Products and variants whose row or stock changed after a date, each with its stock in
        // the branch and stock account.
        public virtual IEnumerable<ESTOQUE_PRODUTOS_ALTERADOS_Result> ESTOQUE_PRODUTOS_ALTERADOS(DateTime? data, int? idFilial, int? idContaEstoque)
        {
            // The inner UNION collects distinct product and variant keys from three sources:
            // products changed after data (with a NULL variant), variants changed after data, and
            // movements after data in the branch and account. The correlated subquery then sums
            // all movements for each key, not just those after data. IS matches NULL to NULL, so
            // product-level keys find their own movements. A key with no movements gets qtd NULL.
            // For example, a produto edited after data with no estoque rows yields its id, NULL
            // and NULL.
            return Database.SqlQuery<ESTOQUE_PRODUTOS_ALTERADOS_Result>(
                "SELECT k.idProduto, k.idProdutoClassificacao, (SELECT SUM(e.qtd) FROM estoque e " +
                "WHERE e.idFilial = @p1 AND e.idContaEstoque = @p2 AND e.idProduto = k.idProduto " +
                "AND e.idProdutoClassificacao IS k.idProdutoClassificacao) AS qtd FROM (" +
                "SELECT id AS idProduto, NULL AS idProdutoClassificacao FROM produto WHERE dataUltimaAlteracao > @p0 " +
                "UNION SELECT idProduto, id FROM ProdutoClassificacao WHERE dataUltimaAlteracao > @p0 " +
                "UNION SELECT idProduto, idProdutoClassificacao FROM estoque WHERE dataMovimento > @p0 " +
                "AND idFilial = @p1 AND idContaEstoque = @p2) k",
                new SQLiteParameter("@p0", data), new SQLiteParameter("@p1", idFilial), new SQLiteParameter("@p2", idContaEstoque));
        }

        // DbFunctions.TruncateTime reaches SQLite as TruncateTime(x): the date part of x.
        [SQLiteFunction(Name = "TruncateTime", Arguments = 1, FuncType = FunctionType.Scalar)]
        class TruncateTime : SQLiteFunction
        {
            /// <summary>
            /// Null and DBNull both give SQL NULL. Any other value is converted with
            /// Convert.ToDateTime and cut to midnight of the same day, so 14:35 on a day becomes
            /// 00:00 of that day.
            /// </summary>
            public override object Invoke(object[] args)
            {
                return args[0] == null || args[0] is DBNull ? null : (object)Convert.ToDateTime(args[0]).Date;
            }
        }
    }

    /// <summary>
    /// Rows are bound by column name to the SELECT in EstoqueProdutos, so the SQL aliases must keep
    /// these names. The properties are nullable so that NULL columns bind without error.
    /// </summary>
    public class EstoqueProdutos_Result
    {
        public int? idProduto { get; set; }
        public int? idProdutoClassificacao { get; set; }
        public decimal? qtd { get; set; }
    }

    /// <summary>
    /// Bound by column name to ESTOQUE_PRODUTOS_ALTERADOS. qtd is null for a changed product or
    /// variant that has no movements.
    /// </summary>
    public class ESTOQUE_PRODUTOS_ALTERADOS_Result
    {
        public int? idProduto { get; set; }
        public int? idProdutoClassificacao { get; set; }
        public decimal? qtd { get; set; }
    }
}

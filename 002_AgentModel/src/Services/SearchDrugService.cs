/*
 * Builds drug search suggestions from at most ten matched rows. Rows from Search() with a
 * non-empty EDI code, where the EDI code, pill name or ingredient contains q, are sorted by pill
 * name and cut to ten. They are then left-joined in memory with the pharmacy's 낱알식별정보 rows,
 * matched by bizNo, on EDI code to take the image file name and modifyAt. Each row then becomes
 * one or more SelectizeViewModel entries, depending on how its ingredient text splits and where q
 * matched.
 */
using AgentModel.Model.API.Responses.DrugInfo;
using AgentModel.Model.DrugInfo;
using AgentModel.Model.DrugInfo.DBContext;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AgentModel.Services
{
    public partial class SearchDrugService
    {
        /// <summary>
        /// Copies the joined row's image file name (null becomes empty) and modifyAt onto the
        /// search row and returns that same object; when there is no match, b is null and the row
        /// comes back unchanged.
        /// </summary>
        private Func<SearchDrugQueryModel, 낱알식별정보, SearchDrugQueryModel> replaceWith = (a, b) => { if (b != null) { a.pharmImageFileName = b.Base64FileName ?? ""; a.modifyAt = b.modifyAt; } return a; };

        private readonly DrugInfoDBContext _context;
        private readonly PersonalDBContext _personalDbContext;
        public SearchDrugService(DrugInfoDBContext context, PersonalDBContext personalDbContext)
        {
            _context = context;
            _personalDbContext = personalDbContext;
        }

        public async Task<List<SelectizeViewModel>> SearchDrugThumb(string bizNo, string q)
        {
            // Take(10) caps rows, not results: one row whose ingredient parts contain q twice
            // yields two entries.
            var searchQuery = Search().Where(n => !string.IsNullOrEmpty(n.ediCode) && (n.ediCode.Contains(q) || n.pillName.Contains(q) || n.ingredient.Contains(q)))
                .OrderBy(n => n.pillName).Take(10);

            // Rows from two contexts can't be joined in one database query, so the ten rows are
            // materialized first and the join runs in memory. DefaultIfEmpty keeps unmatched rows,
            // and a drug with several matching rows comes out once per match.
            searchQuery = searchQuery.ToList().GroupJoin(
                _personalDbContext.낱알식별정보.Where(t => t.약국사업자등록번호 == bizNo),
                n => n.ediCode,
                pi => pi.표준코드,
                (n, pii) => new { n, pii })
                .SelectMany(
                a => a.pii.DefaultIfEmpty(),
                (a, pi) => replaceWith(a.n, pi)).AsQueryable();

            // AttachImage returns the rows as they are; the loop body only reads raltavelImage.
            var final = await AttachImage(searchQuery);
            List<SelectizeViewModel> result = new List<SelectizeViewModel>();
            foreach (var v in final)
            {
                // The lookahead skips commas inside parentheses, so "A(1,2), B" splits into
                // "A(1,2)" and "B". A null ingredient gives an empty list and falls through to the
                // else branch.
                var list = Regex.Split(v.ingredient ?? string.Empty, @",(?![^(]*\))")
                           .Select(n => n.Trim()).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();

                if (list.Count > 1)
                {
                    // A name match, or a match on the EDI code alone, yields one entry showing the
                    // first ingredient; otherwise the row is split per ingredient.
                    if (v.pillName.Contains(q) || !v.ingredient.Contains(q))
                    {
                        result.Add(new SelectizeViewModel
                        {
                            ediCode = v.ediCode,
                            productCode = v.productCode,
                            thumb = v.image,
                            effect = list[0],
                            title = v.ediCode + " | " + v.pillName + " | " + v.vendor,
                            modifyAt = v.modifyAt,
                        });
                    }
                    else if (!string.IsNullOrEmpty(v.ingredient) && v.ingredient.Contains(q))
                    {
                        // Only parts that themselves contain q are listed, each with the part
                        // appended to the title; for example, parts AB, AC and D with q = A give
                        // two entries.
                        foreach (var ingr in list)
                        {
                            if (ingr.Contains(q))
                            {
                                result.Add(new SelectizeViewModel
                                {
                                    ediCode = v.ediCode,
                                    productCode = v.productCode,
                                    thumb = v.image,
                                    effect = ingr,
                                    title = v.ediCode + " | " + v.pillName + " | " + v.vendor + " | " + ingr,
                                    modifyAt = v.modifyAt,
                                });
                            }
                        }
                    }
                }
                else
                {
                    // With zero or one part, effect is the ingredient text as stored, untrimmed
                    // and possibly null.
                    result.Add(new SelectizeViewModel
                    {
                        ediCode = v.ediCode,
                        productCode = v.productCode,
                        thumb = v.image,
                        effect = v.ingredient,
                        title = v.ediCode + " | " + v.pillName + " | " + v.vendor,
                        modifyAt = v.modifyAt,
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Materializes the query into a list; enumerating it is when the deferred join, the
        /// personal database query and replaceWith actually run.
        /// </summary>
        private async Task<List<SearchDrugQueryModel>> AttachImage(IQueryable<SearchDrugQueryModel> source)
        {
            var result = source.ToList();
            foreach (var v in result)
            {
                if (string.IsNullOrEmpty(v.pharmImageFileName))
                {
                    var nonimage = v.raltavelImage;
                }
            }
            return result;
        }
    }
}

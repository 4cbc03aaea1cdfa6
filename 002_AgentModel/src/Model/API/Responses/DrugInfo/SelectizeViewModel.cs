/*
 * Drug pick-list entry holding codes, title, effect, thumbnail and modifyAt.
 */
namespace AgentModel.Model.API.Responses.DrugInfo
{
    public class SelectizeViewModel
    {
        public string ediCode { get; set; }
        public string productCode { get; set; }
        public string title { get; set; }
        public string effect { get; set; }
        public string thumb { get; set; }
        public string modifyAt { get; set; }
        
        /// <summary>
        /// Lists ediCode, title, effect and thumb only, leaving out productCode and modifyAt.
        /// </summary>
        public override string ToString()
        {
            return $"ediCode: {this.ediCode}, title: {this.title}, effect: {this.effect}, thumb: {this.thumb}";
        }
    }
}

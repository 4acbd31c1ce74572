
/*
 * Splits text into tokens by handing it to a new NLPTokenizer on every Tokenize call.
 */
namespace Kingdee.BOS.FullTextSearch.Core
{
    /// <summary>
    /// 新的分词器
    /// </summary>
    public class WordTokenizer
    {
        public WordTokenizer()
        {
        }

        public string[] Tokenize(string text)
        {
            NLPTokenizer tokenizer = new NLPTokenizer();
            return tokenizer.Tokenize(text);
        }
    }
    
}

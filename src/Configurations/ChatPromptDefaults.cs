/*
 * Holds the default chat user message and chat payload template. PromptInfo starts ChatUserMessage
 * and ChatPayloadJson from these values, so prompts that never set those fields use these texts.
 */
namespace ObdeNix.AIBridge.Configurations
{
    public static class ChatPromptDefaults
    {
        public const string UserMessage = "Answer the chat question from the datasource context below. Keep the answer short, direct, and focused on what the user asked. Do not explain how the data was retrieved. Do not mention totalRowCount, candidateRowCount, selectedRowCount, sample rows, top rows, vector search, or datasource internals. For count questions, return the count first. Only add one short clarification if the exact count cannot be determined from the available context. Do not list evidence or examples unless the user asks for details.";

        /// <summary>
        /// Each field's value is a {{name}} placeholder inside JSON quotes, so the template is
        /// valid JSON before anything is substituted.
        /// </summary>
        public const string PayloadJson = "{\n  \"mode\": \"chat\",\n  \"promptName\": \"{{promptName}}\",\n  \"outputLanguage\": \"{{outputLanguage}}\",\n  \"chatHistory\": \"{{chatHistory}}\",\n  \"requestParams\": \"{{requestParams}}\",\n  \"question\": \"{{question}}\",\n  \"datasources\": \"{{datasources}}\"\n}";
    }
}

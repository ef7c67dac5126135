namespace TordeTro.Posts
{
    // Read back by name and by number (0, 1, 2) by the post serializer and Post Profile: keep the member order.

    /// <summary>How a post writes the comments of the G-code: "; comment", "(comment)", or not at all.</summary>
    public enum PostCommentStyle { Semicolon, Parentheses, Remove }
}

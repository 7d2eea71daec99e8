/*
 * Comment entity stored in BlogComments; BlogPostId is its required foreign key and the virtual
 * BlogPost lets EF lazy-load the parent.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace Blog.Models
{
    public class BlogComment
    {
        public Guid BlogCommentId { get; set; }
        public string Name { get; set; }
        public string Comment { get; set; }
        public DateTime DatePosted { get; set; }
        public Guid BlogPostId { get; set; }
        public virtual BlogPost BlogPost { get; set; }
    }
}
